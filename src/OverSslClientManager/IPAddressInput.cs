/*
 * Combines a caption, IPv4/IPv6 radio buttons and a CustomTextBox into one control whose Text is
 * the box's text. The chosen mode decides which characters the box accepts. SetAllows gives it HEX
 * plus ':' for v6, or DEC plus '.' for v4, and runs again whenever the mode flips. Typing and
 * switching mode both raise this control's TextChanged, so a host form handles either change
 * through one event.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace Fenrotec.OverSsl {
	/// <summary>
	/// ラベル、IPv4/IPv6の選択、アドレス入力欄。
	/// </summary>
	public class IPAddressInput : UserControl {
		private Label label = new Label();
		private RadioButton radio4 = new RadioButton();
		private RadioButton radio6 = new RadioButton();
		private CustomTextBox textBox = new CustomTextBox();
		public IPAddressInput() {
			textBox.Dock = DockStyle.Bottom;
			radio4.Dock = radio6.Dock = DockStyle.Right;
			radio4.AutoSize = radio6.AutoSize = true;
			label.Dock = DockStyle.Fill;
			// radio4 starts checked, so SetAllows below installs the decimal filter before any
			// text arrives.
			radio4.Checked = true;
			SetAllows();
			textBox.TextChanged += delegate(object sender, EventArgs e) { OnTextChanged(e); };
			//モードが変わると、radio6の状態も必ず変わる
			radio6.CheckedChanged += delegate(object sender, EventArgs e) {
				SetAllows();
				// The text itself is unchanged, but the event is raised so listeners reread IPMode
				// along with Text.
				OnTextChanged(e);
			};
			//後に追加したものから端に並ぶ
			Controls.Add(label);
			Controls.Add(radio4);
			Controls.Add(radio6);
			Controls.Add(textBox);
		}
		private void SetAllows() {
			textBox.Allows = radio6.Checked ? (new string(textBox.HEX) + ":").ToCharArray() : (new string(textBox.DEC) + ".").ToCharArray();
		}
		public string Label {
			get { return label.Text; }
			set { label.Text = value; }
		}
		public string Label4 {
			get { return radio4.Text; }
			set { radio4.Text = value; }
		}
		public string Label6 {
			get { return radio6.Text; }
			set { radio6.Text = value; }
		}
		/// <summary>
		/// "v4" または "v6"。それ以外は "v4" として扱う。
		/// </summary>
		public string IPMode {
			get { return radio6.Checked ? "v6" : "v4"; }
			set {
				// Any value other than "v6", null included, selects v4.
				radio6.Checked = value == "v6";
				radio4.Checked = !radio6.Checked;
			}
		}
		[Browsable(true)]
		public override string Text {
			get { return textBox.Text; }
			set { textBox.Text = value; }
		}
	}
}
