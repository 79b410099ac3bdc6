/*
 * Edits a list of one-line entries kept as appSettings values, and starts or stops the Windows
 * service named OverSslClient. The constructor loads every value into the list box. Selecting an
 * entry parses it with regular expressions into the detail controls. Any edit in those controls
 * rebuilds the entry string in DetailChanged and writes it back to the selected item. Whether the
 * list box has focus decides which direction runs, so loading an entry does not echo back into it.
 * Saving sorts all entries, replaces every appSettings key in the executable's configuration file,
 * and closes the form.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Configuration;
using System.ServiceProcess;

namespace Fenrotec.OverSsl
{
	public class OverSslClientManagerForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// 必要なデザイナ変数です。
		/// </summary>
		private System.ComponentModel.IContainer components;
		/// <summary>
		/// Bound to the service name in InitializeComponent and shared by the three service menu
		/// handlers, which refresh it before reading its status.
		/// </summary>
		private System.ServiceProcess.ServiceController serviceController;
		private System.Windows.Forms.StatusStrip statusStrip;
		private System.Windows.Forms.MenuStrip menuStrip;
		private System.Windows.Forms.SplitContainer splitContainer;
		private System.Windows.Forms.GroupBox groupBox2;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.CheckBox enableCheck;
		private System.Windows.Forms.ListBox listBox;
		private System.Windows.Forms.ToolStripMenuItem EditMenuItem;
		private System.Windows.Forms.ToolStripMenuItem NewMenuItem;
		private System.Windows.Forms.ToolStripMenuItem DeleteMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripMenuItem1;
		private System.Windows.Forms.ToolStripMenuItem SaveMenuItem;
		private System.Windows.Forms.ToolStripMenuItem ServiceMenuItem;
		private System.Windows.Forms.ToolStripMenuItem StartMenuItem;
		private System.Windows.Forms.ToolStripMenuItem StopMenuItem;
		private System.Windows.Forms.ToolStripStatusLabel statusLabel;
		/// <summary>
		/// Each detail control below maps to parts of the entry string: tagName to the text after
		/// the leading sign, localIPAddress to LI and LM, localPort to LP, remoteHostName to RH,
		/// remoteIPAddress to RI and RM, and remotePort to RP and RS.
		/// </summary>
		private LabeledCustomTextBox tagName;
		private IPAddressInput localIPAddress;
		private PortInput localPort;
		private LabeledCustomTextBox remoteHostName;
		private IPAddressInput remoteIPAddress;
		private PortInput remotePort;
		private System.Windows.Forms.Label label;

		/// <summary>
		/// 使用されているすべてのリソースをクリーンアップします。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows フォーム デザイナ生成コード
		/// <summary>
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(OverSslClientManagerForm));
			this.serviceController = new System.ServiceProcess.ServiceController();
			this.statusStrip = new System.Windows.Forms.StatusStrip();
			this.statusLabel = new System.Windows.Forms.ToolStripStatusLabel();
			this.menuStrip = new System.Windows.Forms.MenuStrip();
			this.EditMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.NewMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.DeleteMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
			this.SaveMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.ServiceMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.StartMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.StopMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.splitContainer = new System.Windows.Forms.SplitContainer();
			this.listBox = new System.Windows.Forms.ListBox();
			this.label = new System.Windows.Forms.Label();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.remotePort = new Fenrotec.OverSsl.PortInput();
			this.remoteIPAddress = new Fenrotec.OverSsl.IPAddressInput();
			this.remoteHostName = new Fenrotec.OverSsl.LabeledCustomTextBox();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.localPort = new Fenrotec.OverSsl.PortInput();
			this.localIPAddress = new Fenrotec.OverSsl.IPAddressInput();
			this.enableCheck = new System.Windows.Forms.CheckBox();
			this.tagName = new Fenrotec.OverSsl.LabeledCustomTextBox();
			this.statusStrip.SuspendLayout();
			this.menuStrip.SuspendLayout();
			this.splitContainer.Panel1.SuspendLayout();
			this.splitContainer.Panel2.SuspendLayout();
			this.splitContainer.SuspendLayout();
			this.groupBox2.SuspendLayout();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// serviceController
			// 
			this.serviceController.ServiceName = "OverSslClient";
			// 
			// statusStrip
			// 
			this.statusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.statusLabel});
			this.statusStrip.Location = new System.Drawing.Point(0, 344);
			this.statusStrip.Name = "statusStrip";
			this.statusStrip.Size = new System.Drawing.Size(592, 22);
			this.statusStrip.TabIndex = 0;
			this.statusStrip.Text = "statusStrip1";
			// 
			// statusLabel
			// 
			this.statusLabel.Name = "statusLabel";
			this.statusLabel.Size = new System.Drawing.Size(0, 17);
			// 
			// menuStrip
			// 
			this.menuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.EditMenuItem,
            this.ServiceMenuItem});
			this.menuStrip.Location = new System.Drawing.Point(0, 0);
			this.menuStrip.Name = "menuStrip";
			this.menuStrip.Size = new System.Drawing.Size(592, 24);
			this.menuStrip.TabIndex = 1;
			this.menuStrip.Text = "menuStrip1";
			// 
			// EditMenuItem
			// 
			this.EditMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.NewMenuItem,
            this.DeleteMenuItem,
            this.toolStripMenuItem1,
            this.SaveMenuItem});
			this.EditMenuItem.Name = "EditMenuItem";
			this.EditMenuItem.Size = new System.Drawing.Size(56, 20);
			this.EditMenuItem.Text = "編集(&E)";
			this.EditMenuItem.DropDownOpening += new System.EventHandler(this.EditMenuItem_DropDownOpening);
			// 
			// NewMenuItem
			// 
			this.NewMenuItem.Name = "NewMenuItem";
			this.NewMenuItem.Size = new System.Drawing.Size(157, 22);
			this.NewMenuItem.Text = "新規(&N)";
			this.NewMenuItem.Click += new System.EventHandler(this.NewMenuItem_Click);
			// 
			// DeleteMenuItem
			// 
			this.DeleteMenuItem.Name = "DeleteMenuItem";
			this.DeleteMenuItem.Size = new System.Drawing.Size(157, 22);
			this.DeleteMenuItem.Text = "削除(&D)";
			this.DeleteMenuItem.Click += new System.EventHandler(this.DeleteMenuItem_Click);
			// 
			// toolStripMenuItem1
			// 
			this.toolStripMenuItem1.Name = "toolStripMenuItem1";
			this.toolStripMenuItem1.Size = new System.Drawing.Size(154, 6);
			// 
			// SaveMenuItem
			// 
			this.SaveMenuItem.Name = "SaveMenuItem";
			this.SaveMenuItem.Size = new System.Drawing.Size(157, 22);
			this.SaveMenuItem.Text = "保存して閉じる(&S)";
			this.SaveMenuItem.Click += new System.EventHandler(this.SaveMenuItem_Click);
			// 
			// ServiceMenuItem
			// 
			this.ServiceMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.StartMenuItem,
            this.StopMenuItem});
			this.ServiceMenuItem.Name = "ServiceMenuItem";
			this.ServiceMenuItem.Size = new System.Drawing.Size(70, 20);
			this.ServiceMenuItem.Text = "サービス(&V)";
			this.ServiceMenuItem.DropDownOpening += new System.EventHandler(this.ServiceMenuItem_DropDownOpening);
			// 
			// StartMenuItem
			// 
			this.StartMenuItem.Name = "StartMenuItem";
			this.StartMenuItem.Size = new System.Drawing.Size(110, 22);
			this.StartMenuItem.Text = "開始(&R)";
			this.StartMenuItem.Click += new System.EventHandler(this.StartMenuItem_Click);
			// 
			// StopMenuItem
			// 
			this.StopMenuItem.Name = "StopMenuItem";
			this.StopMenuItem.Size = new System.Drawing.Size(110, 22);
			this.StopMenuItem.Text = "停止(&T)";
			this.StopMenuItem.Click += new System.EventHandler(this.StopMenuItem_Click);
			// 
			// splitContainer
			// 
			this.splitContainer.Dock = System.Windows.Forms.DockStyle.Fill;
			this.splitContainer.FixedPanel = System.Windows.Forms.FixedPanel.Panel2;
			this.splitContainer.Location = new System.Drawing.Point(0, 24);
			this.splitContainer.Name = "splitContainer";
			// 
			// splitContainer.Panel1
			// 
			this.splitContainer.Panel1.Controls.Add(this.listBox);
			this.splitContainer.Panel1.Controls.Add(this.label);
			// 
			// splitContainer.Panel2
			// 
			this.splitContainer.Panel2.AutoScroll = true;
			this.splitContainer.Panel2.AutoScrollMinSize = new System.Drawing.Size(300, 0);
			this.splitContainer.Panel2.Controls.Add(this.groupBox2);
			this.splitContainer.Panel2.Controls.Add(this.groupBox1);
			this.splitContainer.Panel2.Controls.Add(this.enableCheck);
			this.splitContainer.Panel2.Controls.Add(this.tagName);
			this.splitContainer.Panel2.Padding = new System.Windows.Forms.Padding(3);
			this.splitContainer.Size = new System.Drawing.Size(592, 320);
			this.splitContainer.SplitterDistance = 288;
			this.splitContainer.TabIndex = 2;
			// 
			// listBox
			// 
			this.listBox.Dock = System.Windows.Forms.DockStyle.Fill;
			this.listBox.FormattingEnabled = true;
			this.listBox.HorizontalScrollbar = true;
			this.listBox.ItemHeight = 12;
			this.listBox.Location = new System.Drawing.Point(0, 12);
			this.listBox.Name = "listBox";
			this.listBox.ScrollAlwaysVisible = true;
			this.listBox.Size = new System.Drawing.Size(288, 308);
			this.listBox.TabIndex = 1;
			this.listBox.SelectedIndexChanged += new System.EventHandler(this.listBox_SelectedIndexChanged);
			// 
			// label
			// 
			this.label.AutoSize = true;
			this.label.Dock = System.Windows.Forms.DockStyle.Top;
			this.label.Location = new System.Drawing.Point(0, 0);
			this.label.Name = "label";
			this.label.Size = new System.Drawing.Size(75, 12);
			this.label.TabIndex = 0;
			this.label.Text = "設定一覧(&G)：";
			// 
			// groupBox2
			// 
			this.groupBox2.Controls.Add(this.remotePort);
			this.groupBox2.Controls.Add(this.remoteIPAddress);
			this.groupBox2.Controls.Add(this.remoteHostName);
			this.groupBox2.Dock = System.Windows.Forms.DockStyle.Top;
			this.groupBox2.Location = new System.Drawing.Point(3, 151);
			this.groupBox2.MinimumSize = new System.Drawing.Size(200, 0);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(294, 126);
			this.groupBox2.TabIndex = 3;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "リモート (接続先)";
			// 
			// remotePort
			// 
			this.remotePort.Dock = System.Windows.Forms.DockStyle.Top;
			this.remotePort.Label = "ポート番号(&N)：";
			this.remotePort.Location = new System.Drawing.Point(3, 87);
			this.remotePort.Name = "remotePort";
			this.remotePort.PortNumber = new decimal(new int[] {
            0,
            0,
            0,
            0});
			this.remotePort.Size = new System.Drawing.Size(288, 36);
			this.remotePort.Ssl = false;
			this.remotePort.SslLabel = "SSL(&L)";
			this.remotePort.SslVisible = true;
			this.remotePort.TabIndex = 2;
			this.remotePort.ValueChanged += new System.EventHandler(this.DetailChanged);
			// 
			// remoteIPAddress
			// 
			this.remoteIPAddress.Dock = System.Windows.Forms.DockStyle.Top;
			this.remoteIPAddress.IPMode = "v4";
			this.remoteIPAddress.Label = "IPアドレス(&A)：";
			this.remoteIPAddress.Label4 = "IPv4 (&3)";
			this.remoteIPAddress.Label6 = "IPv6 (&4)";
			this.remoteIPAddress.Location = new System.Drawing.Point(3, 51);
			this.remoteIPAddress.Name = "remoteIPAddress";
			this.remoteIPAddress.Size = new System.Drawing.Size(288, 36);
			this.remoteIPAddress.TabIndex = 1;
			this.remoteIPAddress.TextChanged += new System.EventHandler(this.DetailChanged);
			// 
			// remoteHostName
			// 
			this.remoteHostName.Allows = new char[] {
        ':',
        ';',
        '/',
        '<',
        '>',
        '"',
        '\'',
        '@',
        '!',
        '%',
        '$',
        '|',
        '=',
        '`',
        '#',
        '&',
        ','};
			this.remoteHostName.AntiAllows = true;
			this.remoteHostName.Dock = System.Windows.Forms.DockStyle.Top;
			this.remoteHostName.Label = "ホスト名(FQDN)(&H)：";
			this.remoteHostName.Location = new System.Drawing.Point(3, 15);
			this.remoteHostName.Name = "remoteHostName";
			this.remoteHostName.Size = new System.Drawing.Size(288, 36);
			this.remoteHostName.TabIndex = 0;
			this.remoteHostName.TextChanged += new System.EventHandler(this.DetailChanged);
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.localPort);
			this.groupBox1.Controls.Add(this.localIPAddress);
			this.groupBox1.Dock = System.Windows.Forms.DockStyle.Top;
			this.groupBox1.Location = new System.Drawing.Point(3, 61);
			this.groupBox1.MinimumSize = new System.Drawing.Size(200, 0);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(294, 90);
			this.groupBox1.TabIndex = 2;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "ローカル (要求受付け側)";
			// 
			// localPort
			// 
			this.localPort.Dock = System.Windows.Forms.DockStyle.Top;
			this.localPort.Label = "ポート番号(&P)：";
			this.localPort.Location = new System.Drawing.Point(3, 51);
			this.localPort.Name = "localPort";
			this.localPort.PortNumber = new decimal(new int[] {
            0,
            0,
            0,
            0});
			this.localPort.Size = new System.Drawing.Size(288, 36);
			this.localPort.Ssl = false;
			this.localPort.SslLabel = "SSL(&S)";
			this.localPort.SslVisible = false;
			this.localPort.TabIndex = 1;
			this.localPort.ValueChanged += new System.EventHandler(this.DetailChanged);
			// 
			// localIPAddress
			// 
			this.localIPAddress.Dock = System.Windows.Forms.DockStyle.Top;
			this.localIPAddress.IPMode = "v4";
			this.localIPAddress.Label = "IPアドレス(&I)：";
			this.localIPAddress.Label4 = "IPv4 (&1)";
			this.localIPAddress.Label6 = "IPv6 (&2)";
			this.localIPAddress.Location = new System.Drawing.Point(3, 15);
			this.localIPAddress.Name = "localIPAddress";
			this.localIPAddress.Size = new System.Drawing.Size(288, 36);
			this.localIPAddress.TabIndex = 0;
			this.localIPAddress.TextChanged += new System.EventHandler(this.DetailChanged);
			// 
			// enableCheck
			// 
			this.enableCheck.AutoSize = true;
			this.enableCheck.Dock = System.Windows.Forms.DockStyle.Top;
			this.enableCheck.Location = new System.Drawing.Point(3, 39);
			this.enableCheck.Name = "enableCheck";
			this.enableCheck.Padding = new System.Windows.Forms.Padding(3);
			this.enableCheck.Size = new System.Drawing.Size(294, 22);
			this.enableCheck.TabIndex = 1;
			this.enableCheck.Text = "有効(&Y)";
			this.enableCheck.UseVisualStyleBackColor = true;
			this.enableCheck.CheckedChanged += new System.EventHandler(this.DetailChanged);
			// 
			// tagName
			// 
			this.tagName.Allows = new char[] {
        ',',
        '"',
        '\'',
        '<',
        '>',
        '&',
        '=',
        '`',
        '%',
        ',',
        '+',
        '-'};
			this.tagName.AntiAllows = true;
			this.tagName.Dock = System.Windows.Forms.DockStyle.Top;
			this.tagName.Label = "タグ名(&T)：";
			this.tagName.Location = new System.Drawing.Point(3, 3);
			this.tagName.Name = "tagName";
			this.tagName.Size = new System.Drawing.Size(294, 36);
			this.tagName.TabIndex = 0;
			this.tagName.TextChanged += new System.EventHandler(this.DetailChanged);
			// 
			// OverSslClientManagerForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(592, 366);
			this.Controls.Add(this.splitContainer);
			this.Controls.Add(this.statusStrip);
			this.Controls.Add(this.menuStrip);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MainMenuStrip = this.menuStrip;
			this.Name = "OverSslClientManagerForm";
			this.Text = "OverSsl Client Manager";
			this.statusStrip.ResumeLayout(false);
			this.statusStrip.PerformLayout();
			this.menuStrip.ResumeLayout(false);
			this.menuStrip.PerformLayout();
			this.splitContainer.Panel1.ResumeLayout(false);
			this.splitContainer.Panel1.PerformLayout();
			this.splitContainer.Panel2.ResumeLayout(false);
			this.splitContainer.Panel2.PerformLayout();
			this.splitContainer.ResumeLayout(false);
			this.groupBox2.ResumeLayout(false);
			this.groupBox1.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion
		public OverSslClientManagerForm()
		{
			// 
			// Windows フォーム デザイナ サポートに必要です。
			//
			InitializeComponent();

			// Each appSettings value is one entry line. Keys are ignored here, and
			// SaveMenuItem_Click renumbers them anyway.
			foreach(string key in ConfigurationManager.AppSettings.AllKeys)
				listBox.Items.Add(ConfigurationManager.AppSettings[key]);
		}
		/// <summary>
		/// Resets each field to the value the parser uses when its key is missing: unchecked, empty
		/// text, port 0 and SSL off.
		/// </summary>
		private void DetailClear()
		{
			enableCheck.Checked = false;
			tagName.Text = string.Empty;
			localIPAddress.Text = string.Empty;
			localPort.PortNumber = 0;
			localPort.Ssl = false;
			remoteHostName.Text = string.Empty;
			remoteIPAddress.Text = string.Empty;
			remotePort.PortNumber = 0;
			remotePort.Ssl = false;
		}
		/// <summary>
		/// Every detail control's change event is wired here, so each single edit reformats the
		/// whole entry from the current contents of all fields.
		/// </summary>
		private void DetailChanged(object sender, EventArgs e)
		{
			// While the list has focus, its selection handler is filling the fields. Returning
			// here stops those programmatic edits from rewriting the entry being loaded.
			if(listBox.Focused)
				return;
			int i = listBox.SelectedIndex;
			// Editing the fields with nothing selected creates a new empty entry and selects it,
			// so the edit has somewhere to go.
			if(i < 0)
			{
				i = listBox.Items.Add(string.Empty);
				listBox.SelectedIndex = i;
			}
			// For example, an enabled entry tagged web with local port 8080, IPv4 modes and remote
			// port 443 with SSL gives "+web, LI=, LM=v4, LP=8080, RH=, RI=, RM=v4, RP=443, RS=on".
			// The leading sign carries the enable flag.
			string format = "{0}{1}, LI={2}, LM={3}, LP={4}, RH={5}, RI={6}, RM={7}, RP={8}, RS={9}";
			string entry = string.Format(format, 
				enableCheck.Checked ? "+" : "-", 
				tagName.Text, 
				localIPAddress.Text, localIPAddress.IPMode, localPort.PortNumber.ToString(), 
				remoteHostName.Text, remoteIPAddress.Text, remoteIPAddress.IPMode, remotePort.PortNumber.ToString(), remotePort.Ssl ? "on" : "off"
				);
			listBox.Items[i] = entry;
		}

		private void listBox_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Only user selection loads the fields. Setting SelectedIndex from DetailChanged
			// happens while the list is unfocused, so it is ignored here. This is why
			// NewMenuItem_Click focuses the list first.
			if(!listBox.Focused)
				return;
			int i = listBox.SelectedIndex;
			if(i < 0)
				return;
			// An empty entry clears the fields instead of being parsed.
			string entry = listBox.Items[i].ToString();
			if(string.IsNullOrEmpty(entry))
			{
				DetailClear();
				return;
			}
			// Each value is taken lazily up to the next comma or the end of the line, so a value
			// containing a comma is cut at that comma. A missing key falls back to a default
			// below.
			Match tagMatch = Regex.Match(entry, "^(\\+|\\-)(.*?)(,|$)");
			// The key patterns require whitespace before the key, so they match the ", "
			// separators that DetailChanged writes. For "+web, LI=, LP=8080" the LP value is
			// "8080" and the LI value is empty.
			Match liMatch = Regex.Match(entry, "\\sLI=(.*?)(,|$)");
			Match lmMatch = Regex.Match(entry, "\\sLM=(.*?)(,|$)");
			Match lpMatch = Regex.Match(entry, "\\sLP=(.*?)(,|$)");
			Match rhMatch = Regex.Match(entry, "\\sRH=(.*?)(,|$)");
			Match riMatch = Regex.Match(entry, "\\sRI=(.*?)(,|$)");
			Match rmMatch = Regex.Match(entry, "\\sRM=(.*?)(,|$)");
			Match rpMatch = Regex.Match(entry, "\\sRP=(.*?)(,|$)");
			Match rsMatch = Regex.Match(entry, "\\sRS=(.*?)(,|$)");
			decimal dec = decimal.Zero;
			enableCheck.Checked = tagMatch.Success ? tagMatch.Groups[1].Value == "+" : false;
			// The Allows blocklists set for tagName and remoteHostName in InitializeComponent both
			// include ',', the separator this parsing depends on.
			tagName.Text = tagMatch.Success ? tagMatch.Groups[2].Value : string.Empty;
			// A key that is present with an empty value still matches, so the mode becomes empty
			// text rather than "v4".
			localIPAddress.IPMode = lmMatch.Success ? lmMatch.Groups[1].Value : "v4";
			localIPAddress.Text = liMatch.Success ? liMatch.Groups[1].Value : string.Empty;
			// A missing or unparseable port becomes 0, the same value DetailClear uses.
			localPort.PortNumber = lpMatch.Success ? decimal.TryParse(lpMatch.Groups[1].Value, out dec) ? dec : decimal.Zero : decimal.Zero;
			remoteHostName.Text = rhMatch.Success ? rhMatch.Groups[1].Value : string.Empty;
			remoteIPAddress.IPMode = rmMatch.Success ? rmMatch.Groups[1].Value : "v4";
			remoteIPAddress.Text = riMatch.Success ? riMatch.Groups[1].Value : string.Empty;
			remotePort.PortNumber = rpMatch.Success ? decimal.TryParse(rpMatch.Groups[1].Value, out dec) ? dec : decimal.Zero : decimal.Zero;
			remotePort.Ssl = rsMatch.Success ? rsMatch.Groups[1].Value == "on" : false;
		}

		private void ServiceMenuItem_DropDownOpening(object sender, EventArgs e)
		{
			// Status is cached by the controller, so it is refreshed before deciding which items
			// to enable. A service that is not installed throws here, and then neither item is
			// enabled.
			try
			{
				serviceController.Refresh();
				StartMenuItem.Enabled = serviceController.Status == ServiceControllerStatus.Stopped;
				StopMenuItem.Enabled = serviceController.Status == ServiceControllerStatus.Running;
			}
			catch
			{
				StartMenuItem.Enabled = false;
				StopMenuItem.Enabled = false;
				statusLabel.Text = "サービス状態取得時に例外が発生しました。";
			}
		}

		/// <summary>
		/// Delete is offered only while an entry is selected.
		/// </summary>
		private void EditMenuItem_DropDownOpening(object sender, EventArgs e)
		{
			DeleteMenuItem.Enabled = listBox.SelectedIndex >= 0;
		}

		/// <summary>
		/// The template has every key with an empty value. When parsed, the text fields and both
		/// modes become empty, the ports fall back to 0, and the entry starts disabled.
		/// </summary>
		private void NewMenuItem_Click(object sender, EventArgs e)
		{
			int i = listBox.Items.Add("-, LI=, LM=, LP=, RH=, RI=, RM=, RP=, RS=");
			// Focus must come before the selection change, because the selection handler ignores
			// changes made while the list is unfocused.
			listBox.Focus();
			listBox.SelectedIndex = i;
		}

		private void DeleteMenuItem_Click(object sender, EventArgs e)
		{
			int i = listBox.SelectedIndex;
			if(i >= 0)
			{
				// The removed entry is gone from the list only. It leaves the configuration file
				// only when the remaining entries are saved.
				listBox.Items.RemoveAt(i);
				DetailClear();
			}
		}

		private void SaveMenuItem_Click(object sender, EventArgs e)
		{
			try
			{
				List<string> list = new List<string>();
				foreach(object v in listBox.Items)
				{
					list.Add(v.ToString());
				}
				// Entries are written in sorted text order, not list order. The leading "+" or "-"
				// therefore groups enabled and disabled entries.
				list.Sort();

				// Opens the application's own configuration file, the same source that
				// ConfigurationManager.AppSettings read in the constructor.
				Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
				// Every existing appSettings key is removed, and keys are rewritten as setting0,
				// setting1 and so on.
				config.AppSettings.Settings.Clear();
				int i = 0;
				foreach(string l in list)
				{
					config.AppSettings.Settings.Add("setting" + i, l);
					i++;
				}
				config.Save();
				// Without this, later ConfigurationManager.AppSettings reads in this process would
				// still return the values cached before the save.
				ConfigurationManager.RefreshSection("appSettings");
				// The form closes only after the save and refresh succeed.
				Close();
			}
			catch
			{
				// On any failure the form stays open with the entries unsaved.
				statusLabel.Text = "設定保存中に例外が発生しました。";
			}
		}

		private void StartMenuItem_Click(object sender, EventArgs e)
		{
			try
			{
				// The Start and Stop items are enabled only for the Stopped or Running states. The
				// status is read when the menu opens, so it may have changed by the time of the
				// click.
				serviceController.Start();
			}
			catch
			{
				statusLabel.Text = "サービス開始時に例外が発生しました。";
			}
		}

		private void StopMenuItem_Click(object sender, EventArgs e)
		{
			try
			{
				// Like Start, Stop returns without waiting for the new state. The menu shows the
				// result only after it is opened again and refreshes the status.
				serviceController.Stop();
			}
			catch
			{
				statusLabel.Text = "サービス停止時に例外が発生しました。";
			}
		}
	}
}
