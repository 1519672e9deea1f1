/*
 * Asks for a password and, when it matches a stored hash, loads the licence. OnLoginClick reads
 * the first line of a file under the product path as the stored hash, hashes the typed password
 * with MD5, and compares the two. On a match it sets IsAuthorized, loads the licence through its
 * own LicenseManager, copies the licence and its date into fields for GetLicense and
 * GetLicenseDate, and closes. After a mismatch the dialog stays open for another try.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;

using System.Drawing;
using Shared;
using System.Security.Cryptography;


public sealed class LoginForm : Form
{
	public LoginForm()
	{
		InitializeComponent();
		this.licenseManager = new LicenseManager();
	}
	private void OnLoginClick(object sender, EventArgs e)
	{
		string beldetroPath = LicenseTools.getBeldetroPath();
		TextReader reader = new StreamReader(beldetroPath + "Xy9w" + (char)(48 + 8 - 8) + char.ConvertFromUtf32(92) + "win_code");
		string storedHash = reader.ReadLine();
		reader.Close();
		MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
		byte[] hashBytes = System.Text.Encoding.ASCII.GetBytes(this.passwordTextBox.Text);
		hashBytes = md5.ComputeHash(hashBytes);
		// The 16 digest bytes are turned into text with ASCII before the compare, so the stored
		// line must hold this same form and not a hex string.
		string hash = System.Text.Encoding.ASCII.GetString(hashBytes);
		if (hash.Equals(storedHash))
		{
			this.IsAuthorized = true;
			this.licenseManager.Load();
			this.license = this.licenseManager.License;
			this.licenseDate = this.licenseManager.LicenseDate;
			this.Close();
		} else
		{
			MessageBox.Show("Login fehlgeschlagen!", "Orvana Beldetro", MessageBoxButtons.OK, MessageBoxIcon.Hand);
		}
	}
	

	/// <summary>
	/// Until a login succeeds, this returns null and GetLicenseDate returns the default DateTime.
	/// </summary>
	public Lizenz GetLicense()
	{
		return this.license;
	}
	public DateTime GetLicenseDate()
	{
		return this.licenseDate;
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
	/// <summary>
	/// ControlBox is off, so the title bar has no close button and the exit button is the way out.
	/// It closes the form and ends the application's message loop.
	/// </summary>
	private void InitializeComponent()
	{
		this.loginButton = new Button();
		this.exitButton = new Button();
		this.passwordLabel = new Label();
		this.passwordTextBox = new TextBox();
		this.SuspendLayout();
		// button1
		this.loginButton.Location = new System.Drawing.Point(12, 74);
		this.loginButton.Name = "button1";
		this.loginButton.Size = new System.Drawing.Size(75, 23);
		this.loginButton.TabIndex = 0;
		this.loginButton.Text = "Anmelden";
		this.loginButton.UseVisualStyleBackColor = true;
		this.loginButton.Click += new System.EventHandler(this.OnLoginClick);
		// button2
		this.exitButton.Location = new System.Drawing.Point(197, 74);
		this.exitButton.Name = "button2";
		this.exitButton.Size = new System.Drawing.Size(75, 23);
		this.exitButton.TabIndex = 1;
		this.exitButton.Text = "Beenden";
		this.exitButton.UseVisualStyleBackColor = true;
		this.exitButton.Click += new System.EventHandler((object sender, EventArgs e) =>
		{
			this.Close();
			Application.ExitThread();
			Application.Exit();
		});
		// label1
		this.passwordLabel.AutoSize = true;
		this.passwordLabel.Location = new System.Drawing.Point(12, 9);
		this.passwordLabel.Name = "label1";
		this.passwordLabel.Size = new System.Drawing.Size(53, 13);
		this.passwordLabel.TabIndex = 2;
		this.passwordLabel.Text = "Passwort:";
		// textBox1
		this.passwordTextBox.Location = new System.Drawing.Point(98, 12);
		this.passwordTextBox.Name = "textBox1";
		this.passwordTextBox.PasswordChar = '*';
		this.passwordTextBox.Size = new System.Drawing.Size(174, 20);
		this.passwordTextBox.TabIndex = 3;
		// Login
		this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
		this.AutoScaleMode = AutoScaleMode.Font;
		this.BackgroundImage = ImageResources.GetLoginBackdrop();
		this.ClientSize = new System.Drawing.Size(283, 105);
		this.ControlBox = false;
		this.Controls.Add(this.passwordTextBox);
		this.Controls.Add(this.passwordLabel);
		this.Controls.Add(this.exitButton);
		this.Controls.Add(this.loginButton);
		this.FormBorderStyle = FormBorderStyle.FixedSingle;
		this.MaximizeBox = false;
		this.MinimizeBox = false;
		this.Name = "Login";
		this.ShowIcon = false;
		this.ShowInTaskbar = false;
		this.Text = "Orvana Beldetro";
		this.ResumeLayout(false);
		this.PerformLayout();
	}
	private IContainer components;
	
	private Button loginButton;
	private Button exitButton;
	private Label passwordLabel;
	private TextBox passwordTextBox;
	public bool IsAuthorized;
	private LicenseManager licenseManager;
	private Lizenz license;
	private DateTime licenseDate;
}
