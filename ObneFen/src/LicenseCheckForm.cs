/*
 * Shows a dialog that looks on each attached volume for a marker log file and accepts when that
 * file's text equals the MD5 hex of a serial resolved for the volume's backup folder. CheckLicense
 * runs when the form loads and again on each OK click. On each volume it first tries to decrypt
 * and deserialize an optional license file into LoadedLicense and LoadedFileTime, then compares
 * hashes. The first match sets LicenseValid, sets DialogResult to OK and closes the form.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Text;
using Shared;

/// <summary>
/// Looks for a valid license on the attached volumes.
/// </summary>
public sealed class LicenseCheckForm : Form
{
	/// <summary>
	/// Holds the license from the last cert.dat that was read successfully; a later failed read
	/// leaves it unchanged.
	/// </summary>
	public Lizenz LoadedLicense;
	public DateTime LoadedFileTime;
	public bool LicenseValid;
	private IContainer components;
	private Label labelInfo;
	private Button okButton;
	private Button cancelButton;
	private static TraceLog log = TraceLog.getLogger("LicenseCheck", "Anmeldung");

	public LicenseCheckForm()
	{
		this.InitializeComponent();
	}

	void okButton_Click(object sender, EventArgs e)
	{
		// Repeats the check from the Load handler, so a volume attached after the dialog opened
		// can still pass.
		if (!this.CheckLicense())
		{
			MessageBox.Show("Es wurde keine gueltige Lizenz gefunden.", "Lizenzpruefung", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
		}
	}

	/// <summary>
	/// Searches the attached volumes for the license file and its checksum file.
	/// Closes the dialog when a valid license was found.
	/// </summary>
	bool CheckLicense()
	{
		MinifilterController controller = new MinifilterController();
		IFormatter formatter = new BinaryFormatter();
		string volumes = controller.CollectAttachedVolumes();
		string[] paths = volumes.Split(new char[] { ':' });
		foreach (string path in paths)
		{
			// Reset for each volume, so the flag stays false unless a match returns early.
			this.LicenseValid = false;
			if (File.Exists(path + @"BeldetroBackup\Sys.log"))
			{
				if (File.Exists(path + @"Cert\cert.dat"))
				{
					try
					{
						IFormatter fileFormatter = new BinaryFormatter();
						Stream fs = File.OpenRead(path + @"Cert\cert.dat");
						byte[] temp = Encryption.DecryptStringA((string)fileFormatter.Deserialize(fs), "<LICENSE_FILE_KEY>", false);
						MemoryStream currentStream = new MemoryStream(temp);
						this.LoadedLicense = (Lizenz)formatter.Deserialize(currentStream);
						this.LoadedFileTime = File.GetCreationTime(path + @"Cert\cert.dat");
						fs.Close();
					}
					catch (Exception)
					{
					}
				}
				try
				{
					ConnectionTarget target = new ConnectionTarget();
					string serialNumber = target.Resolve(path + @"BeldetroBackup");
					Stream logStream = File.OpenRead(path + @"BeldetroBackup\Sys.log");
					StreamReader reader = new StreamReader(logStream);
					string readData = reader.ReadToEnd();
					reader.Close();
					// The comparison is exact, so Sys.log must hold only the dash-separated hex
					// text, with no trailing newline.
					if (this.ComputeMd5Hex(serialNumber).Equals(readData))
					{
						this.LicenseValid = true;
						this.DialogResult = DialogResult.OK;
						this.Close();
						return true;
					}
				}
				catch (Exception)
				{
				}
			}
		}
		return false;
	}

	/// <summary>
	/// MD5-hashes the specified string.
	/// </summary>
	///
	/// <param name="sInput">
	/// String to be hashed.
	/// </param>
	///
	/// <returns>
	/// The hashed result.
	/// </returns>
	public string ComputeMd5Hex(string sInput)
	{
		if (sInput == null || sInput.Length == 0)
		{
			return string.Empty;
		}
		MD5 md5 = new MD5CryptoServiceProvider();
		byte[] bytes = System.Text.Encoding.Default.GetBytes(sInput);
		byte[] hash = md5.ComputeHash(bytes);
		// Produces uppercase pairs joined by dashes, for example "0A-FF-...", 47 characters for 16
		// bytes.
		return BitConverter.ToString(hash);
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			if (this.components != null)
			{
				this.components.Dispose();
			}
		}
		base.Dispose(disposing);
	}

	void InitializeComponent()
	{
		this.labelInfo = new System.Windows.Forms.Label();
		this.okButton = new System.Windows.Forms.Button();
		this.cancelButton = new System.Windows.Forms.Button();
		this.SuspendLayout();
		// 
		// labelInfo
		// 
		this.labelInfo.AutoSize = true;
		this.labelInfo.BackColor = System.Drawing.Color.Transparent;
		this.labelInfo.Location = new System.Drawing.Point(88, 30);
		this.labelInfo.Name = "label2";
		this.labelInfo.Size = new System.Drawing.Size(237, 13);
		this.labelInfo.TabIndex = 0;
		this.labelInfo.Text = "Bitte den Lizenzdatentraeger anschliessen.";
		// 
		// okButton
		// 
		this.okButton.Location = new System.Drawing.Point(102, 73);
		this.okButton.Name = "buttonOk";
		this.okButton.Size = new System.Drawing.Size(75, 23);
		this.okButton.TabIndex = 1;
		this.okButton.Text = "OK";
		this.okButton.UseVisualStyleBackColor = true;
		this.okButton.Click += new System.EventHandler(this.okButton_Click);
		// 
		// cancelButton
		// 
		this.cancelButton.Location = new System.Drawing.Point(223, 73);
		this.cancelButton.Name = "buttonCancel";
		this.cancelButton.Size = new System.Drawing.Size(75, 23);
		this.cancelButton.TabIndex = 2;
		this.cancelButton.Text = "Abbrechen";
		this.cancelButton.UseVisualStyleBackColor = true;
		this.cancelButton.Click += new System.EventHandler(delegate(object sender, EventArgs e)
		{
			this.DialogResult = DialogResult.Cancel;
			this.Close();
		});
		// 
		// LicenseCheckForm
		// 
		this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
		this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
		this.BackgroundImage = ImageResources.GetLicenseBackdrop();
		this.ClientSize = new System.Drawing.Size(400, 137);
		this.Controls.Add(this.cancelButton);
		this.Controls.Add(this.okButton);
		this.Controls.Add(this.labelInfo);
		this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
		this.MaximizeBox = false;
		this.MinimizeBox = false;
		this.Name = "LicenseCheckForm";
		this.ShowIcon = false;
		this.ShowInTaskbar = false;
		this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
		this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
		this.TopMost = true;
		this.Load += new System.EventHandler(delegate(object sender, EventArgs e)
		{
			this.CheckLicense();
		});
		this.ResumeLayout(false);
		this.PerformLayout();
	}
}
