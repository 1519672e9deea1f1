using System;
using System.Drawing;
using System.Windows.Forms;
using Shared;
using System.Security.Cryptography;
using System.Text;
using System.ComponentModel;
using System.Threading;

/// <summary>
/// This dialog lets the user set a new password for the configuration.
/// </summary>
public sealed class PasswordChangeForm : Form{

    /// <summary>
    /// The instance of the config object.
    /// </summary>
    VolleConfig config;

    /// <summary>
    /// Describes the current license. A password can only be set while a license is present.
    /// </summary>
    private Lizenz lizenz;

    /// <summary>
    /// Indicates if a new password has been accepted.
    /// </summary>
    private bool passwordChanged;

    /// <summary>
    /// The hash of the new password.
    /// </summary>
    private string passwordHash = string.Empty;

    /// <summary>
    /// Instance of a <i>IContainer</i>
    /// </summary>
	private IContainer components;

    /// <summary>
    /// The button that stores the new password.
    /// </summary>
    private Button btnOk;

    /// <summary>
    /// The button that closes the dialog without changing the password.
    /// </summary>
    private Button btnCancel;

    /// <summary>
    /// The repetition of the new password.
    /// </summary>
    private TextBox passwordRepeat;

    /// <summary>
    /// The password the user is inserting.
    /// </summary>
    private TextBox password;

    /// <summary>
    /// The label describing the password-field.
    /// </summary>
    private Label labelPassword;

    /// <summary>
    /// The label describing the repetition-field.
    /// </summary>
    private Label labelPasswordRepeat;

    /// <summary>
    /// Initializes a new instance of the <see cref="PasswordChangeForm"/> class.
    /// </summary>
    public PasswordChangeForm()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Checks the new password and stores its hash in the configuration.
    /// </summary>
    private void btnOk_Click(object sender, EventArgs e)
    {
        if (this.lizenz == null)
        {
            MessageBox.Show("Es ist keine Lizenz geladen.");
            return;
        }
        if (password.Text.Length < 8)
        {
            MessageBox.Show("Das Passwort muss mindestens 8 Zeichen lang sein.");
            return;
        }
        if (password.Text.Equals(passwordRepeat.Text)){
            MD5CryptoServiceProvider md5SP = new MD5CryptoServiceProvider();
            // Convert the input string to a byte array and compute the hash.
            byte[] data = Encoding.ASCII.GetBytes(password.Text);
            data = md5SP.ComputeHash(data);
            string retVal = System.Text.Encoding.ASCII.GetString(data);
            LicenseTools.getBeldetroPath();
            this.passwordChanged = true;
            this.passwordHash = retVal;
            GroupManager groupManager = new GroupManager("localhost");
            groupManager.ActiveConfig = this.config;
            // The fetched config is pushed as it stands; a rebuild would take this new manager's
            // empty built-in groups in place of the service's groups and computers.
            groupManager.HasPendingChanges = false;
            ((AdvConfigV0)groupManager.ActiveConfig.GetAdvConfig().getAdvObj()).SetPass(this.passwordHash);
            if (!groupManager.Synchronize(string.Empty))
            {
                Thread.Sleep(50);
                if (!groupManager.Synchronize(string.Empty))
                {
                    MessageBox.Show("Das Passwort konnte nicht gespeichert werden.");
                    return;
                }
            }
            this.Close();
        }
        else
        {
            MessageBox.Show("Die Passwörter stimmen nicht überein.");
        }
    }

    /// <summary>
    /// Sets the configuration object.
    /// </summary>
    ///
    /// <param name="c">
    /// VolleConfig object.
    /// </param>
	public void SetConfig(VolleConfig c){
		this.config = c;
	}

    /// <summary>
    /// Sets the license object.
    /// </summary>
    ///
    /// <param name="l">
    /// The current license.
    /// </param>
	public void SetLicense(Lizenz l){
		this.lizenz = l;
	}

    /// <summary> 
    /// Cleans up any resources being used.
    /// </summary>
    ///
    /// <param name="disposing">
    /// Indicates whether managed resources should be disposed.
    /// </param>
    protected override void Dispose(bool disposing){
		if (disposing){
			if (this.components != null){
				this.components.Dispose();
			}
		}
		base.Dispose(disposing);
	}
	
	/// <summary>
	/// Required method for Designer support - do not modify
	/// the contents of this method with the code editor.
	/// </summary>
	private void InitializeComponent(){
		this.btnOk = new System.Windows.Forms.Button();
		this.btnCancel = new System.Windows.Forms.Button();
		this.passwordRepeat = new System.Windows.Forms.TextBox();
		this.password = new System.Windows.Forms.TextBox();
		this.labelPassword = new System.Windows.Forms.Label();
		this.labelPasswordRepeat = new System.Windows.Forms.Label();
		this.SuspendLayout();
		// 
		// btnOk
		// 
		this.btnOk.Location = new System.Drawing.Point(21, 78);
		this.btnOk.Name = "btnOk";
		this.btnOk.Size = new System.Drawing.Size(123, 23);
		this.btnOk.TabIndex = 3;
		this.btnOk.Text = "Bestellung versenden";
		this.btnOk.UseVisualStyleBackColor = true;
		this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
		// 
		// btnCancel
		// 
		this.btnCancel.Location = new System.Drawing.Point(150, 78);
		this.btnCancel.Name = "btnCancel";
		this.btnCancel.Size = new System.Drawing.Size(111, 23);
		this.btnCancel.TabIndex = 4;
		this.btnCancel.Text = "Abbrechen";
		this.btnCancel.UseVisualStyleBackColor = true;
		this.btnCancel.Click += new System.EventHandler(delegate(object sender, EventArgs e){
            this.Close();
        });
		// 
		// passwordRepeat
		// 
		this.passwordRepeat.Location = new System.Drawing.Point(83, 52);
		this.passwordRepeat.Name = "textboxRepeat";
		this.passwordRepeat.PasswordChar = '*';
		this.passwordRepeat.Size = new System.Drawing.Size(178, 20);
		this.passwordRepeat.TabIndex = 2;
		// 
		// password
		// 
		this.password.Location = new System.Drawing.Point(83, 26);
		this.password.Name = "textbox";
		this.password.PasswordChar = '*';
		this.password.Size = new System.Drawing.Size(178, 20);
		this.password.TabIndex = 1;
		// 
		// labelPassword
		// 
		this.labelPassword.AutoSize = true;
		this.labelPassword.BackColor = System.Drawing.Color.Transparent;
		this.labelPassword.Location = new System.Drawing.Point(18, 26);
		this.labelPassword.Name = "label2";
		this.labelPassword.Size = new System.Drawing.Size(53, 13);
		this.labelPassword.TabIndex = 4;
		this.labelPassword.Text = "Passwort:";
		// 
		// labelPasswordRepeat
		// 
		this.labelPasswordRepeat.AutoSize = true;
		this.labelPasswordRepeat.BackColor = System.Drawing.Color.Transparent;
		this.labelPasswordRepeat.Location = new System.Drawing.Point(18, 52);
		this.labelPasswordRepeat.Name = "label3";
		this.labelPasswordRepeat.Size = new System.Drawing.Size(41, 13);
		this.labelPasswordRepeat.TabIndex = 5;
		this.labelPasswordRepeat.Text = "Wiederholen:";
		// 
		// PasswordChangeForm
		// 
		this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
		this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
		this.BackgroundImage = ImageResources.GetBackdrop();
		this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
		this.ClientSize = new System.Drawing.Size(407, 154);
		this.ControlBox = false;
		this.Controls.Add(this.labelPasswordRepeat);
		this.Controls.Add(this.labelPassword);
		this.Controls.Add(this.password);
		this.Controls.Add(this.passwordRepeat);
		this.Controls.Add(this.btnCancel);
		this.Controls.Add(this.btnOk);
		this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
		this.Name = "PasswordChangeForm";
		this.ShowIcon = false;
		this.ShowInTaskbar = false;
		this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
		this.Text = "Lizenz verwalten";
		this.TopMost = true;
		this.ResumeLayout(false);
		this.PerformLayout();
	}
}
