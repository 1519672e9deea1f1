/*
 * A dialog whose visible parts are a read-only text box and OK. The hidden update button sets the
 * flag returned by GetSucceeded when ConnectionTarget.Resolve does not throw.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using Shared;



using System.Drawing;

public sealed class SelectionForm : Form
{
	public SelectionForm()
	{
		InitializeComponent();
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
	private void InitializeComponent()
	{
		this.updateIpButton = new Button();
		this.refreshIpListButton = new Button();
		this.ipComboBox = new ComboBox();
		this.ownIpLabel = new Label();
		this.ipInformationTextBox = new TextBox();
		this.exitButton = new Button();
		this.SuspendLayout();
		this.updateIpButton.Location = new Point(238, 94);
		this.updateIpButton.Name = "button1";
		this.updateIpButton.Size = new Size(182, 23);
		this.updateIpButton.TabIndex = 12;
		this.updateIpButton.Text = "IP aktualisieren";
		this.updateIpButton.UseVisualStyleBackColor = true;
		this.updateIpButton.Visible = false;
		this.updateIpButton.Click += new EventHandler((object sender, EventArgs e) =>
		{
			bool failed = false;
			ConnectionTarget target = new ConnectionTarget();
			try
			{
				char[] separators = new char[] { '\\' };
				target.Resolve(this.ipComboBox.SelectedText.Split(separators)[0]);
			}
			catch (Exception ex)
			{
				failed = true;
				MessageBox.Show(ex.ToString());
			}
			if (!failed)
			{
				this.succeeded = true;
			}
		});
		this.refreshIpListButton.Location = new Point(93, 94);
		this.refreshIpListButton.Name = "button2";
		this.refreshIpListButton.Size = new Size(138, 23);
		this.refreshIpListButton.TabIndex = 11;
		this.refreshIpListButton.Text = "IP Liste aktualisieren";
		this.refreshIpListButton.UseVisualStyleBackColor = true;
		this.refreshIpListButton.Visible = false;
		this.refreshIpListButton.Click += new EventHandler((object sender, EventArgs e) =>
		{
			MinifilterController controller = new MinifilterController();
			string volumes = controller.CollectAttachedVolumes();
			char[] separators = new char[] { ':' };
			string[] entries = volumes.Split(separators);
			for (int index = 0; index < entries.Length; index++)
			{
				string entry = entries[index];
				this.ipComboBox.Items.Add(entry + " - IP");
			}
		});
		this.ipComboBox.FormattingEnabled = true;
		this.ipComboBox.Location = new Point(93, 67);
		this.ipComboBox.Name = "comboBox1";
		this.ipComboBox.Size = new Size(327, 21);
		this.ipComboBox.TabIndex = 10;
		this.ipComboBox.Visible = false;
		this.ownIpLabel.AutoSize = true;
		this.ownIpLabel.Location = new Point(12, 70);
		this.ownIpLabel.Name = "label1";
		this.ownIpLabel.Size = new Size(66, 13);
		this.ownIpLabel.TabIndex = 9;
		this.ownIpLabel.Text = "eigene IP(s):";
		this.ownIpLabel.Visible = false;
		this.ipInformationTextBox.Enabled = false;
		this.ipInformationTextBox.HideSelection = false;
		this.ipInformationTextBox.Location = new Point(12, 12);
		this.ipInformationTextBox.Multiline = true;
		this.ipInformationTextBox.Name = "IPInformation";
		this.ipInformationTextBox.ReadOnly = true;
		this.ipInformationTextBox.Size = new Size(408, 49);
		this.ipInformationTextBox.TabIndex = 13;
		this.exitButton.Location = new Point(165, 140);
		this.exitButton.Name = "btnExit";
		this.exitButton.Size = new Size(75, 23);
		this.exitButton.TabIndex = 14;
		this.exitButton.Text = "OK";
		this.exitButton.UseVisualStyleBackColor = true;
		this.exitButton.Click += new EventHandler((object sender, EventArgs e) =>
		{
			this.Close();
		});
		this.AutoScaleDimensions = new SizeF(6F, 13F);
		this.AutoScaleMode = AutoScaleMode.Font;
		this.BackgroundImage = ImageResources.GetDialogBackdrop();
		this.BackgroundImageLayout = ImageLayout.Stretch;
		this.ClientSize = new Size(439, 171);
		this.ControlBox = false;
		this.Controls.Add(this.exitButton);
		this.Controls.Add(this.ipInformationTextBox);
		this.Controls.Add(this.updateIpButton);
		this.Controls.Add(this.refreshIpListButton);
		this.Controls.Add(this.ipComboBox);
		this.Controls.Add(this.ownIpLabel);
		this.FormBorderStyle = FormBorderStyle.FixedSingle;
		this.MaximizeBox = false;
		this.MinimizeBox = false;
		this.Name = "IPForm";
		this.ShowIcon = false;
		this.ShowInTaskbar = false;
		this.StartPosition = FormStartPosition.CenterParent;
		this.Text = "Orvana Beldetro";
		this.ResumeLayout(false);
		this.PerformLayout();
	}

	public bool GetSucceeded()
	{
		return this.succeeded;
	}
	private IContainer components;
	private Button updateIpButton;
	private Button refreshIpListButton;
	private ComboBox ipComboBox;
	private Label ownIpLabel;
	private TextBox ipInformationTextBox;
	private Button exitButton;
	private bool succeeded;
}
