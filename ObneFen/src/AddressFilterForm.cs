/*
 * Dialog that builds a SocketEndpoint filter from either an IP address or range, or a port or
 * range, shown on two tabs. The TextChanged handlers check the input on each edit, empty the other
 * tab's boxes, write a status line and turn the OK button on or off. OK parses the boxes into
 * Filter and hides the form so the caller can still read Filter, while Cancel closes it.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Net;

public sealed class AddressFilterForm : System.Windows.Forms.Form //a simple popup window that lets the user enter IP or port ranges
{
	private System.ComponentModel.IContainer components = null;
	private System.Windows.Forms.Button btnOK;
	private System.Windows.Forms.Button btnCancel;
	private System.Windows.Forms.TextBox txtIPFrom;
	private System.Windows.Forms.TextBox txtIPTo;
	private System.Windows.Forms.TextBox txtPortFrom;
	private System.Windows.Forms.TextBox txtPortTo;
	private System.Windows.Forms.Label lblIPFromTo;
	private System.Windows.Forms.Label lblIPToTo;
	private System.Windows.Forms.Label lblPortFromTo;
	private System.Windows.Forms.Label lblPortToTo;
	public System.Windows.Forms.Label statusLabel;
	private TabControl pnlSelectorWindow;
	private TabPage IPTabPage;
	private TabPage PortsTabpage;
	/// <summary>
	/// Stays null until OK is pressed with text in a From box; the caller reads it after the form
	/// hides.
	/// </summary>
	public SocketEndpoint Filter;

	public AddressFilterForm()
	{
		InitializeComponent();
	}

	protected override void Dispose(bool disposing)
	{
		if(disposing)
		{
			if(components != null)
			{
				components.Dispose();
			}}
		base.Dispose(disposing);
	}

	/// <summary>
	/// The label fields sit crosswise to their names: lblIPFromTo ("From") goes on the port tab and
	/// lblPortToTo ("to") on the IP tab.
	/// </summary>
	private void InitializeComponent()
	{
		this.btnOK = new System.Windows.Forms.Button();
		this.btnCancel = new System.Windows.Forms.Button();
		this.txtIPFrom = new System.Windows.Forms.TextBox();
		this.txtIPTo = new System.Windows.Forms.TextBox();
		this.txtPortFrom = new System.Windows.Forms.TextBox();
		this.txtPortTo = new System.Windows.Forms.TextBox();
		this.lblIPFromTo = new System.Windows.Forms.Label();
		this.lblIPToTo = new System.Windows.Forms.Label();
		this.lblPortFromTo = new System.Windows.Forms.Label();
		this.lblPortToTo = new System.Windows.Forms.Label();
		this.statusLabel = new System.Windows.Forms.Label();
		this.pnlSelectorWindow = new System.Windows.Forms.TabControl();
		this.IPTabPage = new System.Windows.Forms.TabPage();
		this.PortsTabpage = new System.Windows.Forms.TabPage();
		this.pnlSelectorWindow.SuspendLayout();
		this.IPTabPage.SuspendLayout();
		this.PortsTabpage.SuspendLayout();
		this.SuspendLayout();
		// 
		// btnOK
		// 
		this.btnOK.Location = new System.Drawing.Point(12, 134);
		this.btnOK.Name = "btnOK";
		this.btnOK.Size = new System.Drawing.Size(75, 23);
		this.btnOK.TabIndex = 0;
		this.btnOK.Text = "OK";
		this.btnOK.UseVisualStyleBackColor = true;
		this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
		// 
		// btnCancel
		// 
		this.btnCancel.Location = new System.Drawing.Point(456, 134);
		this.btnCancel.Name = "btnCancel";
		this.btnCancel.Size = new System.Drawing.Size(75, 23);
		this.btnCancel.TabIndex = 1;
		this.btnCancel.Text = "Cancel";
		this.btnCancel.UseVisualStyleBackColor = true;
		this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
		// 
		// txtIPFrom
		// 
		this.txtIPFrom.Location = new System.Drawing.Point(69, 27);
		this.txtIPFrom.Name = "txtIPFrom";
		this.txtIPFrom.Size = new System.Drawing.Size(172, 20);
		this.txtIPFrom.TabIndex = 2;
		this.txtIPFrom.TextChanged += new System.EventHandler(this.TextChanged);
		this.txtIPFrom.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtIP_KeyPress);
		// 
		// txtIPTo
		// 
		this.txtIPTo.Location = new System.Drawing.Point(269, 27);
		this.txtIPTo.Name = "txtIPTo";
		this.txtIPTo.Size = new System.Drawing.Size(236, 20);
		this.txtIPTo.TabIndex = 3;
		this.txtIPTo.TextChanged += new System.EventHandler(this.TextChanged);
		this.txtIPTo.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtIP_KeyPress);
		// 
		// txtPortFrom
		// 
		this.txtPortFrom.Location = new System.Drawing.Point(38, 27);
		this.txtPortFrom.Name = "txtPortFrom";
		this.txtPortFrom.Size = new System.Drawing.Size(184, 20);
		this.txtPortFrom.TabIndex = 4;
		this.txtPortFrom.TextChanged += new System.EventHandler(this.txtPort_TextChanged);
		this.txtPortFrom.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtPort_KeyPress);
		// 
		// txtPortTo
		// 
		this.txtPortTo.Location = new System.Drawing.Point(295, 27);
		this.txtPortTo.Name = "txtPortTo";
		this.txtPortTo.Size = new System.Drawing.Size(210, 20);
		this.txtPortTo.TabIndex = 5;
		this.txtPortTo.TextChanged += new System.EventHandler(this.txtPort_TextChanged);
		this.txtPortTo.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtPort_KeyPress);
		// 
		// lblIPFromTo
		// 
		this.lblIPFromTo.AutoSize = true;
		this.lblIPFromTo.Location = new System.Drawing.Point(6, 31);
		this.lblIPFromTo.Name = "lblIPFromTo";
		this.lblIPFromTo.Size = new System.Drawing.Size(26, 13);
		this.lblIPFromTo.TabIndex = 6;
		this.lblIPFromTo.Text = "From";
		// 
		// lblIPToTo
		// 
		this.lblIPToTo.AutoSize = true;
		this.lblIPToTo.Location = new System.Drawing.Point(6, 31);
		this.lblIPToTo.Name = "lblIPToTo";
		this.lblIPToTo.Size = new System.Drawing.Size(57, 13);
		this.lblIPToTo.TabIndex = 7;
		this.lblIPToTo.Text = "IP address";
		// 
		// lblPortFromTo
		// 
		this.lblPortFromTo.AutoSize = true;
		this.lblPortFromTo.Location = new System.Drawing.Point(247, 31);
		this.lblPortFromTo.Name = "lblPortFromTo";
		this.lblPortFromTo.Size = new System.Drawing.Size(16, 13);
		this.lblPortFromTo.TabIndex = 8;
		this.lblPortFromTo.Text = "to";
		// 
		// lblPortToTo
		// 
		this.lblPortToTo.AutoSize = true;
		this.lblPortToTo.Location = new System.Drawing.Point(247, 31);
		this.lblPortToTo.Name = "lblPortToTo";
		this.lblPortToTo.Size = new System.Drawing.Size(16, 13);
		this.lblPortToTo.TabIndex = 9;
		this.lblPortToTo.Text = "to";
		// 
		// statusLabel
		// 
		this.statusLabel.AutoSize = true;
		this.statusLabel.Location = new System.Drawing.Point(100, 140);
		this.statusLabel.Name = "lblState";
		this.statusLabel.Size = new System.Drawing.Size(0, 13);
		this.statusLabel.TabIndex = 11;
		// 
		// pnlSelectorWindow
		// 
		this.pnlSelectorWindow.Controls.Add(this.IPTabPage);
		this.pnlSelectorWindow.Controls.Add(this.PortsTabpage);
		this.pnlSelectorWindow.HotTrack = true;
		this.pnlSelectorWindow.Location = new System.Drawing.Point(12, 12);
		this.pnlSelectorWindow.Name = "pnlSelectorWindow";
		this.pnlSelectorWindow.SelectedIndex = 0;
		this.pnlSelectorWindow.Size = new System.Drawing.Size(519, 100);
		this.pnlSelectorWindow.SizeMode = System.Windows.Forms.TabSizeMode.Fixed;
		this.pnlSelectorWindow.TabIndex = 12;
		this.pnlSelectorWindow.SelectedIndexChanged += new System.EventHandler(this.pnlSelectorWindow_SelectedIndexChanged);
		// 
		// IPTabPage
		// 
		this.IPTabPage.Controls.Add(this.txtIPTo);
		this.IPTabPage.Controls.Add(this.txtIPFrom);
		this.IPTabPage.Controls.Add(this.lblPortToTo);
		this.IPTabPage.Controls.Add(this.lblIPToTo);
		this.IPTabPage.Location = new System.Drawing.Point(4, 22);
		this.IPTabPage.Name = "IPTabPage";
		this.IPTabPage.Padding = new System.Windows.Forms.Padding(3);
		this.IPTabPage.Size = new System.Drawing.Size(511, 74);
		this.IPTabPage.TabIndex = 0;
		this.IPTabPage.Text = "Select IP(s)";
		this.IPTabPage.UseVisualStyleBackColor = true;
		// 
		// PortsTabpage
		// 
		this.PortsTabpage.Controls.Add(this.lblPortFromTo);
		this.PortsTabpage.Controls.Add(this.lblIPFromTo);
		this.PortsTabpage.Controls.Add(this.txtPortFrom);
		this.PortsTabpage.Controls.Add(this.txtPortTo);
		this.PortsTabpage.Location = new System.Drawing.Point(4, 22);
		this.PortsTabpage.Name = "PortsTabpage";
		this.PortsTabpage.Padding = new System.Windows.Forms.Padding(3);
		this.PortsTabpage.Size = new System.Drawing.Size(511, 74);
		this.PortsTabpage.TabIndex = 1;
		this.PortsTabpage.Text = "From";
		this.PortsTabpage.UseVisualStyleBackColor = true;
		// 
		// AddressFilterForm
		// 
		this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
		this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
		this.ClientSize = new System.Drawing.Size(543, 169);
		this.ControlBox = false;
		this.Controls.Add(this.pnlSelectorWindow);
		this.Controls.Add(this.statusLabel);
		this.Controls.Add(this.btnCancel);
		this.Controls.Add(this.btnOK);
		this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
		this.Name = "PortselectorWindow";
		this.Text = "PortselectorWindow";
		this.pnlSelectorWindow.ResumeLayout(false);
		this.IPTabPage.ResumeLayout(false);
		this.IPTabPage.PerformLayout();
		this.PortsTabpage.ResumeLayout(false);
		this.PortsTabpage.PerformLayout();
		this.ResumeLayout(false);
		this.PerformLayout();

	}

	private void btnOK_Click(object sender, System.EventArgs e)
	{
		// Filter stays null when both From boxes are empty.
		if(txtPortFrom.Text == "" && txtIPFrom.Text == "")
			return;
		Filter = new SocketEndpoint();
		// A filled port box takes precedence over the address boxes.
		if(txtPortFrom.Text != "")
		{
			// The To box picks range or single: "80" alone gives SinglePort, "80" and "90" give
			// PortRange.
			if(txtPortTo.Text != "")
				Filter.Kind = SocketEndpoint.EndpointKind.PortRange;
			else
				Filter.Kind = SocketEndpoint.EndpointKind.SinglePort;
		}
		else
		{
			if(txtIPTo.Text != "")
				Filter.Kind = SocketEndpoint.EndpointKind.AddressRange;
			else
				Filter.Kind = SocketEndpoint.EndpointKind.SingleAddress;
		}
		// Addresses and ports are stored whenever their boxes have text, whatever Kind was chosen
		// above.
		if(txtIPFrom.Text != "")
		{
			byte[] TmpRealIP = IPAddress.Parse(txtIPFrom.Text).GetAddressBytes();
			if(BitConverter.IsLittleEndian)
			{Array.Reverse(TmpRealIP);}
			Filter.SetFirstAddress(BitConverter.ToInt32(TmpRealIP, 0));
		}

		if(txtIPTo.Text != "")
		{
			byte[] TmpRealIP = IPAddress.Parse(txtIPTo.Text).GetAddressBytes();
			if(BitConverter.IsLittleEndian)
			{Array.Reverse(TmpRealIP);}
			Filter.SetSecondAddress(BitConverter.ToInt32(TmpRealIP, 0));
		}

		if(txtPortFrom.Text != "")
			Filter.SetFirstPort(Convert.ToUInt16(txtPortFrom.Text));
		if(txtPortTo.Text != "")
			Filter.SetSecondPort(Convert.ToUInt16(txtPortTo.Text));
		Hide();
	}
	private void TextChanged(object sender, System.EventArgs e)
	{	
		// Only one kind of filter may be filled at a time, because btnOK_Click decides the kind
		// from which From box has text.
		if(txtPortFrom.Text != "" || txtPortTo.Text != "")
		{
			// Emptying the port boxes runs txtPort_TextChanged, which disables OK for the empty
			// text; the IP checks below run afterwards, so their result sets the final state.
			txtPortTo.Text = "";
			txtPortFrom.Text = "";
		}

		try
		{
			byte[] TmpRealIP = IPAddress.Parse(txtIPFrom.Text).GetAddressBytes();
			if(BitConverter.IsLittleEndian)
			{Array.Reverse(TmpRealIP);}
			// ToUInt32 keeps every address non-negative, so the comparison with the -1 marker
			// below works for addresses of any size.
			long RealFirstIP = BitConverter.ToUInt32(TmpRealIP, 0);
			// -1 marks "no second address"; a real address read this way is never negative.
			long RealSecondIP = -1;
			if(txtIPTo.Text != "")
			{
				TmpRealIP = IPAddress.Parse(txtIPTo.Text).GetAddressBytes();
				if(BitConverter.IsLittleEndian)
				{Array.Reverse(TmpRealIP);}
				RealSecondIP = BitConverter.ToUInt32(TmpRealIP, 0);
			}

			if(txtIPTo.Text == "")
			{
				statusLabel.Text = "Set single address rule for " + txtIPFrom.Text;
			}
			else
			{
				statusLabel.Text = "Set IP range from " + txtIPFrom.Text + " to " + txtIPTo.Text;
			}
			if(RealFirstIP > RealSecondIP && RealSecondIP != -1)
			{
				statusLabel.Text = "First IP Address larger than second";
				btnOK.Enabled = false;
			}
			else
			{
				btnOK.Enabled = true;
			}
		}
		catch(Exception)
		{
			// An address that does not parse, including an empty From box, leaves the previous
			// status text but disables OK.
			btnOK.Enabled = false;
		}
	}

	private void txtPort_TextChanged(object sender, System.EventArgs e)
	{
		ushort FirstPort = 0;
		try
		{
			// Empty text or a value above 65535 throws here and is reported as an invalid range.
			FirstPort = Convert.ToUInt16(txtPortFrom.Text);
		}
		catch(Exception)
		{
			statusLabel.Text = "Portrange invalid";
			btnOK.Enabled = false;
			return;
		}
		ushort SecondPort = 0;
		if(txtPortTo.Text != "")
		{	
			try
			{
				SecondPort = Convert.ToUInt16(txtPortTo.Text);
			}
			catch(Exception)
			{
				statusLabel.Text = "Portrange invalid";
				btnOK.Enabled = false;
				return;
			}
		}
		else
			SecondPort = 0;
		if(FirstPort > 65535 || SecondPort > 65535)
		{
			statusLabel.Text = "Portrange invalid";
			btnOK.Enabled = false;
			return;
		}
		// A second port of 0 means no upper bound, so the entry counts as a single port.
		if(SecondPort != 0 && SecondPort < FirstPort)
		{
			statusLabel.Text = "Portrange invalid";
			btnOK.Enabled = false;
			return;
		}
		if(txtIPFrom.Text != "" || txtIPTo.Text != "")
		{
			txtIPFrom.Text = "";
			txtIPTo.Text = "";
		}
		if(SecondPort == 0)
			statusLabel.Text = "Set single port to " + FirstPort;
		else
			statusLabel.Text = "Set portrange from " + FirstPort + " to " + SecondPort;
		btnOK.Enabled = true;
	}

	private void txtIP_KeyPress(object sender, KeyPressEventArgs e)
	{
		// Key 46 is '.' and 8 is backspace; any other non-digit key is swallowed.
		if(e.KeyChar == 46 || e.KeyChar == 8)
			return;
		int Check = 0;
		char tmp = e.KeyChar;
		// Handled set to true drops the character; only single digits parse, so letters and
		// symbols never reach the box.
		e.Handled = !int.TryParse(tmp.ToString(), out Check);
	}

	private void txtPort_KeyPress(object sender, KeyPressEventArgs e)
	{
		if(e.KeyChar == 46 || e.KeyChar == 46 || e.KeyChar == 8)
			return;
		int Check = 0;
		char tmp = e.KeyChar;
		e.Handled = !int.TryParse(tmp.ToString(), out Check);
	}

	private void btnCancel_Click(object sender, System.EventArgs e)
	{
		// Unlike OK, Cancel closes the form instead of hiding it and does not touch Filter.
		Close();
	}
	private void pnlSelectorWindow_SelectedIndexChanged(object sender, System.EventArgs e)
	{
		// Switching tabs clears both tabs so no values from the hidden tab reach btnOK_Click.
		txtIPFrom.Text = "";
		txtIPTo.Text = "";
		txtPortFrom.Text = "";
		txtPortTo.Text = "";
		statusLabel.Text = "";
	}

	private long GetLongFromIPString(string IP)
	{
		byte[] TmpRealIP = IPAddress.Parse(IP).GetAddressBytes();
		if(BitConverter.IsLittleEndian)
		{Array.Reverse(TmpRealIP);}
		return BitConverter.ToInt32(TmpRealIP, 0);
	}
}
