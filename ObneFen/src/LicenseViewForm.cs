/*
 * Shows the licence held by a LicenseManager in a fixed-size window and lets the user ask for an
 * update. When the form loads, the manager reads its data with Load, and RefreshLicenseView fills
 * the labels from it. The refresh button calls RequestUpdate and then fills the labels again.
 * SetLicenseData swaps in the caller's manager; if it is never called, the manager made by the
 * constructor is used. Every text and colour change goes through UpdateControl.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Shared;

/// <summary>
/// Displays the licence held by a LicenseManager, with an update request and status messages.
/// </summary>
public sealed class LicenseViewForm : Form
{
    private IContainer components;
    private Button btnClose;
    private Button btnRefresh;
    private Label label11;
    private Label lbCustomer;
    private Label lbl_Note;
    private Label lb_Note;
    private Label lbCode;
    private Label lbMaxUser;
    private Label lbExpireDate;
    private Label lbLicenseDate;
    private Label lbl_ValidTo;
    private TextBox tbMessages;
    private Label lb_Customer;
    private GroupBox gbLizenz;
    private System.Windows.Forms.TableLayoutPanel tableLayoutPanel;
    private Label label1;
    /// <summary>
    /// Load and the refresh button use whichever manager is set at that moment, so SetLicenseData
    /// must be called before the form loads.
    /// </summary>
    private LicenseManager licenseManager;


    public LicenseViewForm()
    {
        InitializeComponent();
        // A default manager is created here so the form has one even when SetLicenseData is never
        // called.
        licenseManager = new LicenseManager();
    }

    public LicenseManager GetLicenseData()
    {
        return licenseManager;
    }
    public void SetLicenseData(LicenseManager manager)
    {
        licenseManager = manager;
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
    /// The table panel has three columns: a 15-pixel spacer, a 101-pixel caption column, and a
    /// value column that takes the rest. Rows 0 to 3 pair a caption with its value; for example,
    /// row 0 holds label1 next to lb_Customer. The customer and licence-date labels sit outside the
    /// group box.
    /// </summary>
    private void InitializeComponent()
    {
        ComponentResourceManager resources = new ComponentResourceManager(typeof(LicenseViewForm));
        this.btnClose = new Button();
        this.btnRefresh = new Button();
        this.label11 = new Label();
        this.lbl_Note = new Label();
        this.lb_Note = new Label();
        this.lbCode = new Label();
        this.lbMaxUser = new Label();
        this.lbExpireDate = new Label();
        this.lbl_ValidTo = new Label();
        this.tbMessages = new TextBox();
        this.lb_Customer = new Label();
        this.lbLicenseDate = new Label();
        this.lbCustomer = new Label();
        this.gbLizenz = new GroupBox();
        this.tableLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
        this.label1 = new Label();
        this.gbLizenz.SuspendLayout();
        this.tableLayoutPanel.SuspendLayout();
        this.SuspendLayout();
        // 
        // btnClose
        // 
        this.btnClose.Location = new Point(291, 325);
        this.btnClose.Name = StringTable.Get(555715722);
        this.btnClose.Size = new Size(75, 23);
        this.btnClose.TabIndex = 0;
        this.btnClose.Text = StringTable.Get(555731693);
        this.btnClose.UseVisualStyleBackColor = true;
        this.btnClose.Click += new EventHandler(this.btnClose_Click);
        // 
        // btnRefresh
        // 
        this.btnRefresh.Location = new Point(30, 325);
        this.btnRefresh.Name = StringTable.Get(555715743);
        this.btnRefresh.Size = new Size(117, 23);
        this.btnRefresh.TabIndex = 1;
        this.btnRefresh.Text = StringTable.Get(555715759);
        this.btnRefresh.UseVisualStyleBackColor = true;
        this.btnRefresh.Click += new EventHandler(this.btnRefresh_Click);
        // 
        // label11
        // 
        this.label11.AutoSize = true;
        this.label11.BackColor = Color.Transparent;
        this.label11.Location = new Point(18, 20);
        this.label11.Name = StringTable.Get(555715781);
        this.label11.Size = new Size(76, 13);
        this.label11.TabIndex = 2;
        this.label11.Text = StringTable.Get(555715793);
        // 
        // lbl_Note
        // 
        this.lbl_Note.AutoSize = true;
        this.lbl_Note.BackColor = Color.Transparent;
        this.lbl_Note.Location = new Point(18, 40);
        this.lbl_Note.Name = StringTable.Get(555715820);
        this.lbl_Note.Size = new Size(79, 13);
        this.lbl_Note.TabIndex = 3;
        this.lbl_Note.Text = StringTable.Get(555715833);
        // 
        // lb_Note
        // 
        this.lb_Note.AutoSize = true;
        this.lb_Note.BackColor = Color.Transparent;
        this.lb_Note.Location = new Point(18, 60);
        this.lb_Note.Name = StringTable.Get(555715863);
        this.lb_Note.Size = new Size(82, 13);
        this.lb_Note.TabIndex = 4;
        this.lb_Note.Text = StringTable.Get(555715875);
        // 
        // lbCode
        // 
        this.lbCode.AutoSize = true;
        this.lbCode.BackColor = Color.Transparent;
        this.lbCode.Location = new Point(119, 20);
        this.lbCode.Name = StringTable.Get(555715896);
        this.lbCode.Size = new Size(13, 13);
        this.lbCode.TabIndex = 5;
        this.lbCode.Text = StringTable.Get(555715913);
        // 
        // lbMaxUser
        // 
        this.lbMaxUser.AutoSize = true;
        this.lbMaxUser.BackColor = Color.Transparent;
        this.lbMaxUser.Location = new Point(119, 40);
        this.lbMaxUser.Name = StringTable.Get(555715921);
        this.lbMaxUser.Size = new Size(13, 13);
        this.lbMaxUser.TabIndex = 6;
        this.lbMaxUser.Text = StringTable.Get(555715913);
        // 
        // lbExpireDate
        // 
        this.lbExpireDate.AutoSize = true;
        this.lbExpireDate.BackColor = Color.Transparent;
        this.lbExpireDate.Location = new Point(119, 60);
        this.lbExpireDate.Name = StringTable.Get(555715943);
        this.lbExpireDate.Size = new Size(10, 13);
        this.lbExpireDate.TabIndex = 7;
        this.lbExpireDate.Text = StringTable.Get(555715682);
        // 
        // lbl_ValidTo
        // 
        this.lbl_ValidTo.AutoSize = true;
        this.lbl_ValidTo.BackColor = Color.Transparent;
        this.lbl_ValidTo.Location = new Point(27, 233);
        this.lbl_ValidTo.Name = StringTable.Get(555715956);
        this.lbl_ValidTo.Size = new Size(80, 13);
        this.lbl_ValidTo.TabIndex = 8;
        this.lbl_ValidTo.Text = StringTable.Get(555715968);
        // 
        // tbMessages
        // 
        this.tbMessages.Location = new Point(47, 249);
        this.tbMessages.Multiline = true;
        this.tbMessages.Name = StringTable.Get(555715998);
        this.tbMessages.ReadOnly = true;
        this.tbMessages.ScrollBars = ScrollBars.Vertical;
        this.tbMessages.Size = new Size(300, 58);
        this.tbMessages.TabIndex = 10;
        // 
        // lb_Customer
        // 
        this.lb_Customer.AutoSize = true;
        this.lb_Customer.BackColor = Color.Transparent;
        this.lb_Customer.Location = new Point(119, 0);
        this.lb_Customer.Name = StringTable.Get(555716015);
        this.lb_Customer.Size = new Size(10, 13);
        this.lb_Customer.TabIndex = 12;
        this.lb_Customer.Text = StringTable.Get(555715682);
        // 
        // lbLicenseDate
        // 
        this.lbLicenseDate.AutoSize = true;
        this.lbLicenseDate.BackColor = Color.Transparent;
        this.lbLicenseDate.Location = new Point(152, 211);
        this.lbLicenseDate.Name = StringTable.Get(555716037);
        this.lbLicenseDate.Size = new Size(10, 13);
        this.lbLicenseDate.TabIndex = 14;
        this.lbLicenseDate.Text = StringTable.Get(555715682);
        // 
        // lbCustomer
        // 
        this.lbCustomer.AutoSize = true;
        this.lbCustomer.BackColor = Color.Transparent;
        this.lbCustomer.Location = new Point(27, 211);
        this.lbCustomer.Name = StringTable.Get(555716049);
        this.lbCustomer.Size = new Size(73, 13);
        this.lbCustomer.TabIndex = 13;
        this.lbCustomer.Text = StringTable.Get(555716072);
        // 
        // gbLizenz
        // 
        this.gbLizenz.BackColor = Color.Transparent;
        this.gbLizenz.Controls.Add(this.tableLayoutPanel);
        this.gbLizenz.Location = new Point(30, 89);
        this.gbLizenz.Name = StringTable.Get(555715076);
        this.gbLizenz.Size = new Size(336, 108);
        this.gbLizenz.TabIndex = 15;
        this.gbLizenz.TabStop = false;
        this.gbLizenz.Text = StringTable.Get(555715088);
        // 
        // tableLayoutPanel
        // 
        this.tableLayoutPanel.ColumnCount = 3;
        this.tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 15F));
        this.tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 101F));
        this.tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        this.tableLayoutPanel.Controls.Add(this.label1, 1, 0);
        this.tableLayoutPanel.Controls.Add(this.label11, 1, 1);
        this.tableLayoutPanel.Controls.Add(this.lbl_Note, 1, 2);
        this.tableLayoutPanel.Controls.Add(this.lb_Customer, 2, 0);
        this.tableLayoutPanel.Controls.Add(this.lb_Note, 1, 3);
        this.tableLayoutPanel.Controls.Add(this.lbExpireDate, 2, 3);
        this.tableLayoutPanel.Controls.Add(this.lbCode, 2, 1);
        this.tableLayoutPanel.Controls.Add(this.lbMaxUser, 2, 2);
        this.tableLayoutPanel.Dock = System.Windows.Forms.DockStyle.Top;
        this.tableLayoutPanel.Location = new Point(3, 16);
        this.tableLayoutPanel.Name = StringTable.Get(555745011);
        this.tableLayoutPanel.RowCount = 5;
        this.tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
        this.tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
        this.tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
        this.tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
        this.tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 15F));
        this.tableLayoutPanel.Size = new Size(330, 86);
        this.tableLayoutPanel.TabIndex = 0;
        // 
        // label1
        // 
        this.label1.AutoSize = true;
        this.label1.BackColor = Color.Transparent;
        this.label1.Location = new Point(18, 0);
        this.label1.Name = StringTable.Get(555715118);
        this.label1.Size = new Size(81, 13);
        this.label1.TabIndex = 11;
        this.label1.Text = StringTable.Get(555715139);
        // 
        // LicenseViewForm
        // 
        this.AutoScaleDimensions = new SizeF(6F, 13F);
        this.AutoScaleMode = AutoScaleMode.Font;
        this.BackgroundImage = ImageResources.GetLicenseViewBackdrop();
        this.ClientSize = new Size(390, 352);
        this.Controls.Add(this.gbLizenz);
        this.Controls.Add(this.lbLicenseDate);
        this.Controls.Add(this.lbCustomer);
        this.Controls.Add(this.tbMessages);
        this.Controls.Add(this.lbl_ValidTo);
        this.Controls.Add(this.btnRefresh);
        this.Controls.Add(this.btnClose);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        this.Icon = (Icon)resources.GetObject(StringTable.Get(555732464));
        this.MaximizeBox = false;
        this.MaximumSize = new Size(396, 380);
        this.MinimumSize = new Size(396, 380);
        this.Name = StringTable.Get(555715161);
        this.SizeGripStyle = SizeGripStyle.Hide;
        this.Text = StringTable.Get(555715176);
        this.FormClosing += new FormClosingEventHandler(this.LicenseViewForm_FormClosing);
        this.Load += new EventHandler(this.LicenseViewForm_Load);
        this.gbLizenz.ResumeLayout(false);
        this.tableLayoutPanel.ResumeLayout(false);
        this.tableLayoutPanel.PerformLayout();
        this.ResumeLayout(false);
        this.PerformLayout();
    }
    #endregion

    private static TraceLog log = TraceLog.getLogger(StringTable.Get(555715710), StringTable.Get(555732499));
    private void LicenseViewForm_Load(object sender, EventArgs e)
    {
        // Load has to run before the refresh, so the labels show what the manager has just read
        // rather than its earlier state.
        GetLicenseData().Load();
        RefreshLicenseView();
    }

    private void LicenseViewForm_FormClosing(object sender, FormClosingEventArgs e)
    {
    }
    private void btnClose_Click(object sender, EventArgs e)
    {
        this.Close();
    }

    private void btnRefresh_Click(object sender, EventArgs e)
    {
        // The update runs on the UI thread, and the wait cursor shows while it blocks.
        this.Cursor = Cursors.WaitCursor;
        // The update comes first, so the refresh that follows shows the licence that the update
        // returned.
        GetLicenseData().RequestUpdate();
        RefreshLicenseView();
        this.Cursor = Cursors.Default;
    }

  
    public void RefreshLicenseView()
    {
        // Every field is cleared first so that a missing licence or customer leaves no value from
        // an earlier refresh.
        UpdateControl(lbCode, StringTable.Get(555715682), lbCode.BackColor, lbCode.ForeColor);
        UpdateControl(lbMaxUser, StringTable.Get(555715682), lbMaxUser.BackColor, lbMaxUser.ForeColor);
        UpdateControl(lbExpireDate, StringTable.Get(555715682), lbExpireDate.BackColor, lbExpireDate.ForeColor);
        UpdateControl(lbLicenseDate, StringTable.Get(555715682), lbLicenseDate.BackColor, lbLicenseDate.ForeColor);
        UpdateControl(lb_Customer, string.Empty, lb_Customer.BackColor, lb_Customer.ForeColor);
        UpdateControl(label1, string.Empty, label1.BackColor, label1.ForeColor);

        if (GetLicenseData().License == null)
        {
            // Without a licence, only the message box is filled, and the other fields keep the
            // values cleared above.
            UpdateControl(tbMessages, StringTable.Get(555715202), System.Drawing.Color.Salmon, System.Drawing.Color.Black);
        }
        else
        {
            // The customer caption appears only together with a non-empty customer name.
            if (!string.IsNullOrEmpty(GetLicenseData().License.Customer))
            {
                UpdateControl(lb_Customer, GetLicenseData().License.Customer, lb_Customer.BackColor, lb_Customer.ForeColor);
                UpdateControl(label1, StringTable.Get(555715139), label1.BackColor, label1.ForeColor);
            }
            UpdateControl(lbCode, GetLicenseData().License.code, lbCode.BackColor, lbCode.ForeColor);
            UpdateControl(lbMaxUser, GetLicenseData().License.MaxUser.ToString(), lbMaxUser.BackColor, lbMaxUser.ForeColor);
            UpdateControl(lbExpireDate, GetLicenseData().License.ExpireDate.ToString(), lbExpireDate.BackColor, lbExpireDate.ForeColor);
            // The licence date is taken from the manager itself, not from the licence object like
            // the fields above.
            UpdateControl(lbLicenseDate, GetLicenseData().LicenseDate.ToString(), lbLicenseDate.BackColor, lbLicenseDate.ForeColor);
            // The box is emptied before ShowStatus writes the messages that BuildMessages derives
            // from the current licence.
            UpdateControl(tbMessages, string.Empty, tbMessages.BackColor, tbMessages.ForeColor);

            GetLicenseData().ShowStatus(tbMessages, GetLicenseData().BuildMessages(GetLicenseData().License));
        }
    }

    /// <summary>
    /// Callers pass a control's current colours to change only its text.
    /// </summary>
    public void UpdateControl(Control c, string s, System.Drawing.Color ct, System.Drawing.Color cf)
    {
        c.Text = s;
        c.BackColor = ct;
        c.ForeColor = cf;
    }
}
