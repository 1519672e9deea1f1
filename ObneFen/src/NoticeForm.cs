using System;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;

/// <summary>
/// Notice dialog with no control box, so it cannot be closed from the title bar. Exit ends the
/// whole application, and Contact shows any launch error in a message box.
/// </summary>
public sealed class NoticeForm : Form
{
    private IContainer components;
    private TextBox txtMessage;
    private TextBox txtInput;
    private Label lblInput;
    private Button btnLicence;
    private Button btnContact;
    private Button btnExit;
    private Button btnMail;


    public NoticeForm()
    {
        InitializeComponent();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            if (components != null)
            {
                components.Dispose();
            }
        }
        base.Dispose(disposing);
    }
    
    #region Windows Form Designer generated code
    /// <summary>
    /// This method is required for Windows Forms designer support.
    /// </summary>
    private void InitializeComponent()
    {
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(NoticeForm));
        this.txtMessage = new System.Windows.Forms.TextBox();
        this.txtInput = new System.Windows.Forms.TextBox();
        this.lblInput = new System.Windows.Forms.Label();
        this.btnLicence = new System.Windows.Forms.Button();
        this.btnContact = new System.Windows.Forms.Button();
        this.btnExit = new System.Windows.Forms.Button();
        this.btnMail = new System.Windows.Forms.Button();
        this.SuspendLayout();
        // 
        // txtMessage
        // 
        this.txtMessage.Enabled = false;
        this.txtMessage.Location = new System.Drawing.Point(12, 12);
        this.txtMessage.Multiline = true;
        this.txtMessage.Name = StringTable.Get(555743157);
        this.txtMessage.ReadOnly = true;
        this.txtMessage.Size = new System.Drawing.Size(493, 151);
        this.txtMessage.TabIndex = 0;
        this.txtMessage.Text = resources.GetString(StringTable.Get(555716272));
        // 
        // txtInput
        // 
        this.txtInput.Location = new System.Drawing.Point(90, 203);
        this.txtInput.Name = StringTable.Get(555716300);
        this.txtInput.Size = new System.Drawing.Size(415, 20);
        this.txtInput.TabIndex = 1;
        // 
        // lblInput
        // 
        this.lblInput.AutoSize = true;
        this.lblInput.Location = new System.Drawing.Point(12, 206);
        this.lblInput.Name = StringTable.Get(555731832);
        this.lblInput.Size = new System.Drawing.Size(72, 13);
        this.lblInput.TabIndex = 2;
        this.lblInput.Text = StringTable.Get(555716317);
        // 
        // btnLicence
        // 
        this.btnLicence.Location = new System.Drawing.Point(15, 242);
        this.btnLicence.Name = StringTable.Get(555716334);
        this.btnLicence.Size = new System.Drawing.Size(126, 23);
        this.btnLicence.TabIndex = 3;
        this.btnLicence.Text = StringTable.Get(555716357);
        this.btnLicence.UseVisualStyleBackColor = true;
        this.btnLicence.Click += new System.EventHandler(this.btnLicence_Click);
        // 
        // btnContact
        // 
        this.btnContact.Location = new System.Drawing.Point(147, 242);
        this.btnContact.Name = StringTable.Get(555716382);
        this.btnContact.Size = new System.Drawing.Size(147, 23);
        this.btnContact.TabIndex = 4;
        this.btnContact.Text = StringTable.Get(555716404);
        this.btnContact.UseVisualStyleBackColor = true;
        this.btnContact.Click += (object a, EventArgs e) =>
        {
            var mailtoLink = new System.Diagnostics.Process();
            try
            {
                mailtoLink.StartInfo.UseShellExecute = true;
                mailtoLink.StartInfo.FileName = StringTable.Get(555741831);
                mailtoLink.Start();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        };
        // 
        // btnExit
        // 
        this.btnExit.Location = new System.Drawing.Point(430, 242);
        this.btnExit.Name = StringTable.Get(555716439);
        this.btnExit.Size = new System.Drawing.Size(75, 23);
        this.btnExit.TabIndex = 5;
        this.btnExit.Text = StringTable.Get(555716454);
        this.btnExit.UseVisualStyleBackColor = true;
        this.btnExit.Click += (object a, EventArgs e) =>
            {
                Application.Exit();
            };
        // 
        // btnMail
        // 
        this.btnMail.Location = new System.Drawing.Point(300, 242);
        this.btnMail.Name = StringTable.Get(555716459);
        this.btnMail.Size = new System.Drawing.Size(124, 23);
        this.btnMail.TabIndex = 6;
        this.btnMail.Text = StringTable.Get(555716485);
        this.btnMail.UseVisualStyleBackColor = true;
        this.btnMail.Click += new System.EventHandler(this.btnMail_Click);
        // 
        // NoticeForm
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.ClientSize = new System.Drawing.Size(521, 310);
        this.ControlBox = false;
        this.Controls.Add(this.btnMail);
        this.Controls.Add(this.btnExit);
        this.Controls.Add(this.btnContact);
        this.Controls.Add(this.btnLicence);
        this.Controls.Add(this.lblInput);
        this.Controls.Add(this.txtInput);
        this.Controls.Add(this.txtMessage);
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        this.Name = StringTable.Get(555716503);
        this.ShowIcon = false;
        this.ShowInTaskbar = false;
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        this.Text = StringTable.Get(555732499);
        this.TopMost = true;
        this.ResumeLayout(false);
        this.PerformLayout();

    }

    #endregion

    private void btnLicence_Click(object sender, EventArgs e)
    {
    }

    private void btnMail_Click(object sender, EventArgs e)
    {
    }
}
