using System;
using System.ComponentModel;
using System.Net;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Text;
using Shared;
using System.IO;
using System.Diagnostics;
using System.ServiceProcess;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Management;
using System.Drawing;
using System.Net.NetworkInformation;
using System.Net.Sockets;

/// <summary>
/// Provides a dialog for entering a password to verify if the user actually has the right to modify the config.
/// The dialog is also used to display the expire date of the license.
/// </summary>
public sealed class LicenseForm : Form {

    /// <summary>
    /// Passed to the license update request.
    /// </summary>
    string fileVersion = "pool.ntp.org";

    /// <summary>
    /// The instance of the config object. Must not be null
    /// </summary>
    VolleConfig config;

    /// <summary>
    /// Loads the locally stored license.
    /// </summary>
    private LicenseManager licenseManager;

    /// <summary>
    /// Indicates if the user has been successfully authenticated.
    /// </summary>
    public bool passwordAccepted;

    /// <summary>
    /// The object which describes the license.
    /// </summary>
    private Lizenz lizenz;

    /// <summary>
    /// The creation time of the license file.
    /// </summary>
    private DateTime doiDat;

    /// <summary>
    /// Set when the user pressed 'Cancel' and the application is exiting.
    /// </summary>
    private bool exitRequested;

    /// <summary>
    /// The instance of an IContainer.
    /// </summary>
    private IContainer components;

    /// <summary>
    /// The progress bar. Visible when the license is about to expire in less than one month.
    /// </summary>
    private ProgressBar pgbar;

    /// <summary>
    /// The 'Cancel'-button. Exits the application.
    /// </summary>
    private Button okButton;

    /// <summary>
    /// The 'OK'-button. Checks whether the entered password is correct.
    /// </summary>
    private Button aok;

    /// <summary>
    /// The label displaying the value of the progress bar.
    /// </summary>
    private Label pgbarDisplay;

    /// <summary>
    /// Tries to start the standard mail application when pressed.
    /// </summary>
    private Button licenseDetails;

    /// <summary>
    /// Debug button. Starts a testing dialog.
    /// </summary>
    private Button dbg;

    /// <summary>
    /// The label situated next to <i>sendText</i> - Password
    /// </summary>
    private Label licensePassword;

    /// <summary>
    /// User enters the password here.
    /// </summary>
    private TextBox sendText;

    /// <summary>
    /// Shows the validation dialog for the stored license.
    /// </summary>
    private Button btnUpdateLicense;

    /// <summary>
    /// Loads a license file and submits it.
    /// </summary>
    private Button reqExtension;

    /// <summary>
    /// Initializes a new instance of the <see cref="LicenseForm"/> class.
    /// </summary>
    /// 
    public LicenseForm() {
        initComponents();
    }

    /// <summary>
    /// Called when the dialog is initialized.
    /// </summary>
    ///
    /// <param name="sender">
    /// The source of the event.
    /// </param>
    ///
    /// <param name="e">
    /// Event information.
    /// </param>
    private void LicenseForm_Load(object sender, EventArgs e) {
        licenseManager = new LicenseManager();
        DateTime jetzt = DateTime.Today;
        licenseManager.Load();
        if (jetzt > licenseManager.License.ExpireDate){
            this.aok.Enabled = false;
            MessageBox.Show("Die Lizenz ist abgelaufen.");
        }
        if (jetzt.AddMonths(1) < licenseManager.License.ExpireDate) {
            this.pgbarDisplay.Visible = false;
            this.pgbar.Visible = false;
        }
        else{
            int rd = licenseManager.License.ExpireDate.Subtract(jetzt).Days;
            if (rd < 0) rd = 0;
            if (rd == 0) MessageBox.Show("Die Lizenz ist abgelaufen.");
            this.pgbarDisplay.Text = rd + " Tage";
            this.pgbar.Maximum = 30;
            if (rd > 29) rd = 29;
            this.pgbar.Value = rd;
        }
    }

    /// <summary>
    /// Sets the configuration object to the provided.
    /// Must not be null
    /// </summary>
    ///
    /// <param name="c">
    /// The configuration object.
    /// </param>
    /// 
    public void SetConfig(Shared.VolleConfig c){
        this.config = c;
    }

    /// <summary>
    /// Accessor for the <i>lizenz</i> member.
    /// </summary>
    ///
    /// <returns>
    /// The <i>lizenz</i> member.
    /// </returns>
    public Shared.Lizenz GetLicense() {
        return this.lizenz;
    }

    /// <summary>
    /// Accessor for the "doiDat" member.
    /// </summary>
    ///	
    /// <returns>
    /// Returns the "doiDat" member.
    /// </returns>
    public DateTime GetLicenseFileTime()
    {
        return this.doiDat;
    }

    /// <summary>
    /// Checks if a network adapter is active.
    /// </summary>
    ///
    /// <returns>
    /// <c>true</c> if a network adapter is active; otherwise, <c>false</c>.
    /// </returns>
    public static bool HasNetworkAccess() {
        return IsNetworkAvailable(0L);
    }

    /// <summary>
    /// Checks if a network adapter is active.
    /// </summary>
    ///
    /// <param name="minSpeed">
    /// Minimum speed of the network connection.
    /// </param>
    ///
    /// <returns>
    /// <c>true</c> if a network adapter is active; otherwise, <c>false</c>.
    /// </returns>
    public static bool IsNetworkAvailable(long minSpeed) {
        if (!NetworkInterface.GetIsNetworkAvailable()) return false;

        foreach (NetworkInterface aNIC in NetworkInterface.GetAllNetworkInterfaces())
            if (aNIC.OperationalStatus == OperationalStatus.Up)
                if (aNIC.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                    aNIC.NetworkInterfaceType != NetworkInterfaceType.Tunnel &&
                    aNIC.Speed >= minSpeed &&
                    // Discard virtual cards (virtual box, virtual pc, etc.)
                    aNIC.Description.IndexOf("virtual", StringComparison.OrdinalIgnoreCase) < 0 &&
                    aNIC.Name.IndexOf("virtual", StringComparison.OrdinalIgnoreCase) < 0 &&
                    // Discard 'Microsoft Loopback Adapter', it will not show as NetworkInterfaceType.Loopback but as Ethernet Card.
                    !aNIC.Description.Equals("Microsoft Loopback Adapter", StringComparison.OrdinalIgnoreCase))
                    return true;
        return false;
    }

    /// <summary>
    /// Tries to determine the correct system time by querying a IPV4-NTP server.
    /// </summary>
    ///
    /// <returns>
    /// The system time.
    /// </returns>
    public static DateTime GetNetworkTime()
    {
        byte[] ntpData = new byte[48]; // RFC 2030
        ntpData[0] = 0x1B;//leap indicator, version, and mode

        IPAddress[] addresses = Dns.GetHostEntry("pool.ntp.org").AddressList;
        IPEndPoint ipEndpt = new IPEndPoint(addresses[0], 0x7B);
        Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        s.Connect(ipEndpt);
        s.Send(ntpData);
        s.Receive(ntpData);
        s.Close();

        //fetch the transmit timestamp of the reply
        ulong intPart = BitConverter.ToUInt32(ntpData, 0x28);
        ulong fractPart = BitConverter.ToUInt32(ntpData, 0x2C);
        intPart = SwapEndianness(intPart);
        fractPart = SwapEndianness(fractPart);
        ulong milliseconds = (intPart * 1000) + (fractPart * 1000) / 0x100000000L;
        DateTime networkDateTime = (new DateTime(1900, 1, 1)).AddMilliseconds((long)milliseconds);
        return networkDateTime;
    }

    /// <summary>
    /// swaps endianess om a 32bit int
    /// </summary>
    /// 
    /// <param name="x">the word to be reversed</param>
    ///
    /// <returns>The swapped endianness value in question</returns>
    static uint SwapEndianness(ulong x)
    {
        return (uint)(((x & 0x000000ff) << 24) +
                       ((x & 0x0000ff00) << 8) +
                       ((x & 0x00ff0000) >> 8) +
                       ((x & 0xff000000) >> 24));
    }

    /// <summary>
    /// Called when the user presses 'OK'.
    /// Checks whether the entered password is correct and updates the license if possible.
    /// </summary>
    ///
    /// <param name="sender">
    /// The source of the event.
    /// </param>
    ///
    /// <param name="e">
    /// Event information.
    /// </param>
    private void okButton_Click(object sender, EventArgs e){
        if(!aok.Enabled) return;
        VolleConfig value = null;
        value = this.config;
        MD5CryptoServiceProvider md5SP = new MD5CryptoServiceProvider();
        // Convert the input string to a byte array and compute the hash.
        byte[] data = Encoding.ASCII.GetBytes(sendText.Text);
        data = md5SP.ComputeHash(data);
        string retVal = System.Text.Encoding.ASCII.GetString(data);

        string pass = ((Shared.AdvConfigV0) value.GetAdvConfig().getAdvObj()).getPw();
        if (retVal.Equals(pass)){
            this.passwordAccepted = true;
            licenseManager.Load();
            this.lizenz = licenseManager.License;

            if (LicenseForm.HasNetworkAccess())
            {
                Lizenz newLicense = LicenseTools.LicenseRequestUpdate(lizenz, HardwareIdProvider.GetHardwareId(), this.fileVersion, -1);
                if (newLicense != null)
                {
                    lizenz = newLicense;
                }
            }

            if (lizenz.Aktiv == false)
            {
                MessageBox.Show("Sie haben keine gueltige Lizenz. Bitte Kontaktieren Sie Ihren Vertriebspartner.");
                return;
            }

            this.doiDat = licenseManager.LicenseDate;
            Close();
        }else{
            MessageBox.Show("Falsches Passwort", "Anmeldung", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Can be queried to find out whether the user pressed 'Cancel' to exit the application.
    /// </summary>
    ///
    /// <returns>
    /// <c>true</c> if the exit was requested; otherwise, <c>false</c>.
    /// </returns>
    public bool IsExitRequested()
    {
        return this.exitRequested;
    }

    /// <summary>
    /// Called when the user presses 'Request License Extension'.
    /// Checks the password, loads a license file chosen by the user and submits it.
    /// </summary>
    ///
    /// <param name="sender">
    /// The source of the event.
    /// </param>
    ///
    /// <param name="e">
    /// Event information.
    /// </param>
    private void reqExtendButton_Click(object sender, EventArgs e)
    {
        if (sendText.Text.Equals(string.Empty))
        {
            MessageBox.Show("Bitte geben Sie das Passwort ein.");
            return;
        }
        VolleConfig value = null;
        value = this.config;
        MD5CryptoServiceProvider md5SP = new MD5CryptoServiceProvider();
        byte[] data = Encoding.ASCII.GetBytes(sendText.Text);
        data = md5SP.ComputeHash(data);
        string retVal = System.Text.Encoding.ASCII.GetString(data);

        string pass = ((Shared.AdvConfigV0) value.GetAdvConfig().getAdvObj()).getPw();
        if (retVal.Equals(pass))
        {
            this.passwordAccepted = true;
            IFormatter formatter = new BinaryFormatter();
            OpenFileDialog fileDialog = new OpenFileDialog();
            fileDialog.DefaultExt = "dat";
            if (fileDialog.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    string fileName = fileDialog.FileName;
                    IFormatter fileFormatter = new BinaryFormatter();
                    Stream fs = File.OpenRead(fileName);
                    byte[] temp = Encryption.DecryptStringA((string)fileFormatter.Deserialize(fs), "<LICENSE_FILE_KEY>", false);
                    fs.Close();
                    MemoryStream currentStream = new MemoryStream(temp);
                    this.lizenz = (Lizenz)formatter.Deserialize(currentStream);
                    this.doiDat = File.GetCreationTime(fileName);
                    if (lizenz.ExpireDate < DateTime.Now)
                    {
                        MessageBox.Show("Die Lizenzdatei ist abgelaufen.");
                        return;
                    }
                    if (licenseManager.License.Customer.ToLower().StartsWith("demo") && lizenz.Customer.ToLower().StartsWith("demo"))
                    {
                        MessageBox.Show("Diese Lizenzdatei kann nicht eingespielt werden.");
                        return;
                    }
                    if (LicenseTools.Send("localhost", lizenz, doiDat, HardwareIdProvider.GetHardwareId()))
                    {
                        MessageBox.Show("Die Lizenz wurde erfolgreich aktualisiert.");
                        Close();
                    }
                }
                catch (Exception)
                {
                    MessageBox.Show("Die Lizenzdatei konnte nicht gelesen werden.");
                }
            }
        }
        else
        {
            MessageBox.Show("Falsches Passwort", "Anmeldung", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Tries to start the standard mail application.
    /// </summary>
    ///
    /// <param name="sender">
    /// The source of the event.
    /// </param>
    ///
    /// <param name="e">
    /// Event information.
    /// </param>
    private void ITsupportButton_Click(object sender, EventArgs e)
    {
        Process p = new Process();
        try
        {
            p.StartInfo.UseShellExecute = true;
            p.StartInfo.FileName = "mailto:support@vendor.example";
            p.Start();
        }
        catch (Exception ep)
        {
            MessageBox.Show(ep.Message);
        }
    }

    /// <summary>
    /// Called when the user presses 'Update From File'.
    /// Reloads the stored license and shows the validation dialog.
    /// </summary>
    ///
    /// <param name="sender">
    /// The source of the event.
    /// </param>
    ///
    /// <param name="e">
    /// Event information.
    /// </param>
    private void btnUpdateLicense_Click(object sender, EventArgs e)
    {
        licenseManager.Load();
        this.lizenz = licenseManager.License;
        this.doiDat = licenseManager.LicenseDate;
        ObneFen.EnterValidationCode validationForm = new ObneFen.EnterValidationCode(lizenz, config, DateTime.Today.DayOfYear);
        validationForm.ShowDialog();
    }


    /// <summary>
    /// Cleans up any resources being used.
    /// </summary>
    ///
    /// <param name="disposing">
    /// true if managed resources should be disposed; otherwise, false.
    /// </param>
	///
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
	void initComponents(){
        this.pgbar = new System.Windows.Forms.ProgressBar();
        this.aok = new System.Windows.Forms.Button();
        this.okButton = new System.Windows.Forms.Button();
        this.pgbarDisplay = new System.Windows.Forms.Label();
        this.licenseDetails = new System.Windows.Forms.Button();
        this.dbg = new System.Windows.Forms.Button();
        this.licensePassword = new System.Windows.Forms.Label();
        this.sendText = new System.Windows.Forms.TextBox();
        this.btnUpdateLicense = new System.Windows.Forms.Button();
        this.reqExtension = new System.Windows.Forms.Button();
        this.SuspendLayout();
        // 
        // pgbar
        // 
        this.pgbar.Location = new System.Drawing.Point(12, 109);
        this.pgbar.Name = "pgbar";
        this.pgbar.Size = new System.Drawing.Size(284, 23);
        this.pgbar.TabIndex = 0;
        this.pgbar.Value = 1;
        this.pgbar.Visible = false;
        // 
        // aok
        // 
        this.aok.Location = new System.Drawing.Point(15, 49);
        this.aok.Name = "aok";
        this.aok.Size = new System.Drawing.Size(75, 23);
        this.aok.TabIndex = 3;
        this.aok.Text = "OK";
        this.aok.UseVisualStyleBackColor = true;
        this.aok.Click += new System.EventHandler(this.okButton_Click);
        // 
        // okButton
        // 
        this.okButton.Location = new System.Drawing.Point(221, 49);
        this.okButton.Name = "okButton";
        this.okButton.Size = new System.Drawing.Size(75, 23);
        this.okButton.TabIndex = 4;
        this.okButton.Text = "Cancel";
        this.okButton.UseVisualStyleBackColor = true;
        this.okButton.Click += new System.EventHandler(delegate(object sender, EventArgs e){
            this.exitRequested = true;
            System.Windows.Forms.Application.Exit();
        });
        // 
        // pgbarDisplay
        // 
        this.pgbarDisplay.AutoSize = true;
        this.pgbarDisplay.BackColor = System.Drawing.Color.Transparent;
        this.pgbarDisplay.Location = new System.Drawing.Point(12, 135);
        this.pgbarDisplay.Name = "pgbarDisplay";
        this.pgbarDisplay.Size = new System.Drawing.Size(35, 13);
        this.pgbarDisplay.TabIndex = 5;
        this.pgbarDisplay.Text = "label1";
        // 
        // licenseDetails
        // 
        this.licenseDetails.Location = new System.Drawing.Point(110, 49);
        this.licenseDetails.Name = "licenseInfo";
        this.licenseDetails.Size = new System.Drawing.Size(96, 23);
        this.licenseDetails.TabIndex = 6;
        this.licenseDetails.Text = "License Info";
        this.licenseDetails.UseVisualStyleBackColor = true;
        this.licenseDetails.Click += new System.EventHandler(this.ITsupportButton_Click);
        // 
        // dbg
        // 
        this.dbg.Location = new System.Drawing.Point(221, -1);
        this.dbg.Name = "btnDbg";
        this.dbg.Size = new System.Drawing.Size(75, 23);
        this.dbg.TabIndex = 7;
        this.dbg.Text = "Debug";
        this.dbg.UseVisualStyleBackColor = true;
        this.dbg.Visible = false;
        this.dbg.Click += new System.EventHandler(delegate(object sender, EventArgs e){
            NameInputForm a = new NameInputForm();
            a.ShowDialog();
        });
        // 
        // label1
        // 
        this.licensePassword.AutoSize = true;
        this.licensePassword.BackColor = System.Drawing.Color.Transparent;
        this.licensePassword.Location = new System.Drawing.Point(12, 30);
        this.licensePassword.Name = "label1";
        this.licensePassword.Size = new System.Drawing.Size(56, 13);
        this.licensePassword.TabIndex = 8;
        this.licensePassword.Text = "Password:";
        // 
        // sendText
        // 
        this.sendText.Location = new System.Drawing.Point(110, 23);
        this.sendText.Name = "textbox";
        this.sendText.PasswordChar = '*';
        this.sendText.Size = new System.Drawing.Size(186, 20);
        this.sendText.TabIndex = 9;
        this.sendText.KeyUp += new System.Windows.Forms.KeyEventHandler(delegate(object sender, KeyEventArgs e){
            if (e.KeyCode == Keys.Enter){
                okButton_Click(null, null);
            }
        });
        // 
        // btnUpdateLicense
        // 
        this.btnUpdateLicense.Location = new System.Drawing.Point(161, 78);
        this.btnUpdateLicense.Name = "updateFromFile";
        this.btnUpdateLicense.Size = new System.Drawing.Size(135, 23);
        this.btnUpdateLicense.TabIndex = 10;
        this.btnUpdateLicense.Text = "Update From File";
        this.btnUpdateLicense.UseVisualStyleBackColor = true;
        this.btnUpdateLicense.Click += new System.EventHandler(this.btnUpdateLicense_Click);
        //
        // btnReqExtension
        //
        this.reqExtension.Location = new System.Drawing.Point(15, 78);
        this.reqExtension.Name = "btnReqExtension";
        this.reqExtension.Size = new System.Drawing.Size(140, 23);
        this.reqExtension.TabIndex = 11;
        this.reqExtension.Text = "Request License Extension";
        this.reqExtension.UseVisualStyleBackColor = true;
        this.reqExtension.Click += new System.EventHandler(this.reqExtendButton_Click);
        // 
        // LicenseForm
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.BackgroundImage = ImageResources.GetBackdrop();
        this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
        this.ClientSize = new System.Drawing.Size(379, 147);
        this.ControlBox = false;
        this.Controls.Add(this.reqExtension);
        this.Controls.Add(this.btnUpdateLicense);
        this.Controls.Add(this.sendText);
        this.Controls.Add(this.licensePassword);
        this.Controls.Add(this.dbg);
        this.Controls.Add(this.licenseDetails);
        this.Controls.Add(this.pgbarDisplay);
        this.Controls.Add(this.okButton);
        this.Controls.Add(this.aok);
        this.Controls.Add(this.pgbar);
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
        this.Name = "PasswordDialog";
        this.ShowIcon = false;
        this.ShowInTaskbar = false;
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        this.Text = "Anmeldung";
        this.TopMost = true;
        this.Load += new System.EventHandler(this.LicenseForm_Load);
        this.ResumeLayout(false);
        this.PerformLayout();
	}
}
