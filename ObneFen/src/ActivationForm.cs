/*
 * Lets a user load an encrypted license file, choose a password and push its hash into the
 * configuration on the online service. The license button decrypts and deserializes the file into
 * license and unlocks the password fields only when it has not expired. OK hashes the password,
 * writes it into the config given by SetConfig and synchronizes, so SetConfig must be called
 * first. After the dialog closes, the caller reads the outcome through IsActivated, GetLicense,
 * GetLicenseDate and GetPasswordHash.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Shared;

public sealed class ActivationForm : Form
{
    public ActivationForm()
    {
        InitializeComponent();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// The license handler reads the file as one serialized string, decrypts it to bytes and
    /// deserializes those as a Lizenz. Any failure in that chain shows the invalid-file message and
    /// leaves the fields read-only. license is assigned before the ExpireDate check, so an expired
    /// license is kept but OK stays disabled.
    /// </summary>
    private void InitializeComponent()
    {
        textBox1 = new TextBox();
        textBox2 = new TextBox();
        label2 = new Label();
        label3 = new Label();
        button1 = new Button();
        button2 = new Button();
        button3 = new Button();
        button4 = new Button();
        button5 = new Button();
        button6 = new Button();
        SuspendLayout();
        textBox1.Location = new Point(90, 68);
        textBox1.Name = "textBox1";
        textBox1.PasswordChar = '*';
        textBox1.ReadOnly = true;
        textBox1.Size = new Size(181, 20);
        textBox1.TabIndex = 2;
        textBox2.Location = new Point(90, 94);
        textBox2.Name = "textBox2";
        textBox2.PasswordChar = '*';
        textBox2.ReadOnly = true;
        textBox2.Size = new Size(181, 20);
        textBox2.TabIndex = 3;
        label2.AutoSize = true;
        label2.BackColor = Color.Transparent;
        label2.Location = new Point(12, 71);
        label2.Name = "label2";
        label2.Size = new Size(53, 13);
        label2.TabIndex = 3;
        label2.Text = "Passwort:";
        label3.AutoSize = true;
        label3.BackColor = Color.Transparent;
        label3.Location = new Point(12, 97);
        label3.Name = "label3";
        label3.Size = new Size(33, 13);
        label3.TabIndex = 4;
        label3.Text = "Wdh:";
        button1.BackColor = Color.Transparent;
        button1.Enabled = false;
        button1.Location = new Point(15, 120);
        button1.Name = "button1";
        button1.Size = new Size(256, 23);
        button1.TabIndex = 4;
        button1.Text = "OK";
        button1.UseVisualStyleBackColor = true;
        button1.Click += SetConfigKey;
        button2.Location = new Point(380, 97);
        button2.Name = "button2";
        button2.Size = new Size(70, 23);
        button2.TabIndex = 10;
        button2.Text = "Danke";
        button2.UseVisualStyleBackColor = true;
        button2.Visible = false;
        button2.Click +=
            delegate
            {
                Close();
            };
        button3.Enabled = false;
        button3.Location = new Point(409, 126);
        button3.Name = "button3";
        button3.Size = new Size(45, 23);
        button3.TabIndex = 11;
        button3.Text = " ";
        button3.UseVisualStyleBackColor = true;
        button3.Visible = false;
        button3.Click +=
            delegate
            {
                var selectionForm = new SelectionForm();
                selectionForm.ShowDialog();
                if (selectionForm.GetSucceeded())
                    selectionSucceeded = true;
            };
        button4.Location = new Point(12, 39);
        button4.Name = "button4";
        button4.Size = new Size(259, 23);
        button4.TabIndex = 1;
        button4.Text = "Lizenzdatei aufrufen...";
        button4.UseVisualStyleBackColor = true;
        button4.Click +=
            delegate
            {
                String text;
                IFormatter formatter = new BinaryFormatter();
                var fileDialog = new OpenFileDialog
                {
                    DefaultExt = "crtl"
                };
                if (fileDialog.ShowDialog() == DialogResult.OK)
                {
                    try
                    {
                        text = fileDialog.FileName;
                        IFormatter formatter2 = new BinaryFormatter();
                        Stream stream = File.OpenRead(text);
                        var b = Encryption.DecryptStringA((string) formatter2.Deserialize(stream),
                            "LICENSE_KEY_PLACEHOLDER", false);
                        var stream2 = new MemoryStream(b);
                        license = (Lizenz) formatter.Deserialize(stream2);
                        licenseFileDate = File.GetCreationTime(text);
                        if (license.ExpireDate < DateTime.Now)
                        {
                            MessageBox.Show(
                                "Ihre Lizenz ist älter als das von uns garantierte Update datum und wurde daher wieder deaktiviert.");
                        }
                        else
                        {
                            button1.Enabled = true;
                            textBox1.ReadOnly = false;
                            textBox2.ReadOnly = false;
                            button4.Enabled = false;
                        }
                    }
                    catch (Exception)
                    {
                        MessageBox.Show("Ungültige Lizenzdatei!");
                    }
                }
            };
        button5.Location = new Point(15, 149);
        button5.Name = "button5";
        button5.Size = new Size(256, 23);
        button5.TabIndex = 5;
        button5.Text = "Schließen";
        button5.UseVisualStyleBackColor = true;
        button5.Click += button5_Click_1;
        button6.Location = new Point(12, 12);
        button6.Name = "button6";
        button6.Size = new Size(259, 23);
        button6.TabIndex = 12;
        button6.Text = "Designated Admin Seiten öffnen...";
        button6.UseVisualStyleBackColor = true;
        button6.Click +=
            button6_Click;
        AutoScaleDimensions = new SizeF(6f, 13f);
        AutoScaleMode = AutoScaleMode.Font;
        BackgroundImage = ImageResources.Beldetro_beldetroOnline_desktop;
        BackgroundImageLayout = ImageLayout.Stretch;
        ClientSize = new Size(450, 185);
        ControlBox = false;
        Controls.Add(button6);
        Controls.Add(button5);
        Controls.Add(button4);
        Controls.Add(button3);
        Controls.Add(button2);
        Controls.Add(button1);
        Controls.Add(label3);
        Controls.Add(label2);
        Controls.Add(textBox2);
        Controls.Add(textBox1);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        Name = "AboutBox";
        ShowIcon = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterScreen;
        Text = "Passwort ändern";
        TopMost = true;
        Load += Form1_Load;
        Shown += delegate
        {
            if (warningFlag)
                MessageBox.Show("WARNUNG!! Dieses Programm überwacht nur überabeitete Installationen!",
                    "Passwort ändern", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        };
        ResumeLayout(false);
        PerformLayout();
    }

    public void SetWarningFlag(bool value)
    {
        warningFlag = value;
    }

    /// <summary>
    /// Returns the same flag as IsConfigChanged, which SetConfigKey sets once the two passwords
    /// match.
    /// </summary>
    public bool HasValidLicense()
    {
        return configChanged;
    }

    /// <summary>
    /// Checks run in order: no license, then fewer than 8 characters (exactly 8 passes), then a
    /// mismatch with the repeat box.
    /// </summary>
    private void SetConfigKey(object sender, EventArgs e)
    {
        if (license == null)
        {
            MessageBox.Show("Bitte laden sie zuerst eine Lizenzdatei!");
        }
        else if (textBox1.Text.Length < 8)
        {
            MessageBox.Show("Das Passwort muss LÄNGER als 8 Zeichen sein!");
        }
        else if (textBox1.Text.Equals(textBox2.Text))
        {
            var md5CryptoServiceProvider = new MD5CryptoServiceProvider();
            var bytes = Encoding.ASCII.GetBytes(textBox1.Text);
            bytes = md5CryptoServiceProvider.ComputeHash(bytes);
            // The 16 digest bytes decode to a 16-character string, and ASCII turns each byte above
            // 127 into '?'.
            var s = Encoding.ASCII.GetString(bytes);
            LicenseTools.getBeldetroPath();
            // These are set before synchronizing, so they stay set even if both attempts fail and
            // the form remains open.
            configChanged = true;
            passwordHash = s;
            var groupManager = new GroupManager("Beldetro");
            groupManager.ActiveConfig = config;
            // The fetched config is pushed as it stands; a rebuild would take this new manager's
            // empty built-in groups in place of the service's groups and computers.
            groupManager.HasPendingChanges = false;
            ((AdvConfigV0) groupManager.ActiveConfig.GetAdvConfig().getAdvObj()).SetPass(passwordHash);
            // One retry follows after 50 ms. Only when both attempts fail does the form stay open,
            // with activated still false.
            if (!groupManager.Synchronize(string.Empty))
            {
                Thread.Sleep(50);
                if (!groupManager.Synchronize(string.Empty))
                {
                    MessageBox.Show(
                        "Es konnte nicht auf den Beldetro Onlinedienst zugegriffen werden.\n Bitte stellen sie " +
                        "sicher, dass ihnen die Anmeldedaten von ihrem IT abteilung aus bereits mitgeteilt wurden...!");
                    return;
                }
            }

            activated = true;
            Close();
        }
        else
        {
            MessageBox.Show("Die Passwörter stimmen nicht überein!");
        }
    }

    public void SetConfig(VolleConfig value)
    {
        config = value;
    }

    public bool IsActivated()
    {
        return activated;
    }

    public Lizenz GetLicense()
    {
        return license;
    }

    public DateTime GetLicenseDate()
    {
        return licenseFileDate;
    }

    public string GetPasswordHash()
    {
        return passwordHash;
    }

    private void Form1_Load(object sender, EventArgs e)
    {
        var groupManager = new GroupManager("Beldetro");
        groupManager.Connect(string.Empty);
    }

    public bool IsConfigChanged()
    {
        return configChanged;
    }

    private void button5_Click_1(object sender, EventArgs e)
    {
        Close();
    }

    private void button6_Click(object sender, EventArgs e1)
    {
        var process = new Process();
        try
        {
            process.StartInfo.UseShellExecute = true;
            process.StartInfo.FileName = "https://portal.example/admin/conf/";
            process.Start();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message);
        }
    }

    private IContainer components;

    private TextBox textBox1;

    private TextBox textBox2;

    private Label label2;

    private Label label3;

    private Button button1;

    private Button button2;

    private Button button3;

    private Button button4;

    private Button button5;

    private Button button6;

    private bool warningFlag;

    private bool selectionSucceeded;

    private bool activated;

    private bool configChanged;

    private VolleConfig config;

    private Lizenz license;

    private DateTime licenseFileDate;

    private string passwordHash = string.Empty;
}
