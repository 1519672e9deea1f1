/*
 * A fixed-size name prompt with no control box. Both Anmelden and Beenden only close the form, and
 * this class never reads the typed name.
 */
using System;
using System.ComponentModel;
using System.ServiceProcess;
using System.Management;
using System.Windows.Forms;
using Shared;


using System.Drawing;

public sealed class NameInputForm : Form
{
	public NameInputForm()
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
		this.loginButton = new Button();
		this.nameLabel = new Label();
		this.nameTextBox = new TextBox();
		this.exitButton = new Button();
		this.SuspendLayout();
		this.loginButton.Location = new Point(15, 38);
		this.loginButton.Name = "button1";
		this.loginButton.Size = new Size(75, 23);
		this.loginButton.TabIndex = 0;
		this.loginButton.Text = "Anmelden";
		this.loginButton.UseVisualStyleBackColor = true;
		this.loginButton.Click += new EventHandler(this.OnLoginClick);
		this.nameLabel.AutoSize = true;
		this.nameLabel.Location = new Point(12, 12);
		this.nameLabel.Name = "label1";
		this.nameLabel.Size = new Size(33, 13);
		this.nameLabel.TabIndex = 1;
		this.nameLabel.Text = "Name:";
		this.nameTextBox.Location = new Point(51, 12);
		this.nameTextBox.Name = "textBox1";
		this.nameTextBox.Size = new Size(172, 20);
		this.nameTextBox.TabIndex = 2;
		this.exitButton.Location = new Point(148, 38);
		this.exitButton.Name = "button2";
		this.exitButton.Size = new Size(75, 23);
		this.exitButton.TabIndex = 3;
		this.exitButton.Text = "Beenden";
		this.exitButton.UseVisualStyleBackColor = true;
		this.exitButton.Click += new EventHandler((object sender, EventArgs e) =>
		{
			this.Close();
		});
		this.AutoScaleDimensions = new SizeF(6F, 13F);
		this.AutoScaleMode = AutoScaleMode.Font;
		this.ClientSize = new Size(239, 79);
		this.ControlBox = false;
		this.Controls.Add(this.exitButton);
		this.Controls.Add(this.nameTextBox);
		this.Controls.Add(this.nameLabel);
		this.Controls.Add(this.loginButton);
		this.FormBorderStyle = FormBorderStyle.FixedSingle;
		this.MaximizeBox = false;
		this.MinimizeBox = false;
		this.Name = "NameForm";
		this.ShowIcon = false;
		this.ShowInTaskbar = false;
		this.Text = "Orvana Beldetro";
		this.ResumeLayout(false);
		this.PerformLayout();
	}
	private void OnLoginClick(object sender, EventArgs e)
	{
		this.Close();
	}
	private IContainer components;
	private Button loginButton;
	private Label nameLabel;
	private TextBox nameTextBox;
	private Button exitButton;
	private LicenseManager licenseManager;
}
