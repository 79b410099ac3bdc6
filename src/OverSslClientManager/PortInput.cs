/*
 * Combines a caption, a port number spinner capped at IPEndPoint.MaxPort (65535) and an SSL check
 * box. A change to either the number or the box goes through OnValueChanged into the single
 * ValueChanged event. OnValueChanged copies the delegate to a local before the null check, so a
 * handler removed in between cannot cause a call on null.
 */
using System;
using System.Net;
using System.Windows.Forms;

namespace Fenrotec.OverSsl {
	/// <summary>
	/// ラベル、ポート番号(0～65535)、SSLのチェックボックス。
	/// </summary>
	public class PortInput : UserControl {
		private Label label = new Label();
		private NumericUpDown number = new NumericUpDown();
		private CheckBox sslCheck = new CheckBox();
		/// <summary>
		/// ポート番号またはSSLが変わったときに発生します。
		/// </summary>
		public event EventHandler ValueChanged;
		public PortInput() {
			label.Dock = DockStyle.Top;
			label.AutoSize = true;
			// The minimum is left at the NumericUpDown default of zero, giving the range 0 to
			// 65535.
			number.Maximum = IPEndPoint.MaxPort;
			number.Dock = DockStyle.Fill;
			sslCheck.Dock = DockStyle.Right;
			sslCheck.AutoSize = true;
			number.ValueChanged += delegate(object sender, EventArgs e) { OnValueChanged(e); };
			sslCheck.CheckedChanged += delegate(object sender, EventArgs e) { OnValueChanged(e); };
			//後に追加したものから端に並ぶ
			Controls.Add(number);
			Controls.Add(sslCheck);
			Controls.Add(label);
		}
		protected virtual void OnValueChanged(EventArgs e) {
			EventHandler eh = ValueChanged;
			if(eh != null) eh(this, e);
		}
		public string Label {
			get { return label.Text; }
			set { label.Text = value; }
		}
		public decimal PortNumber {
			get { return number.Value; }
			// NumericUpDown rejects a value outside 0 to 65535 with ArgumentOutOfRangeException.
			set { number.Value = value; }
		}
		public bool Ssl {
			get { return sslCheck.Checked; }
			set { sslCheck.Checked = value; }
		}
		public string SslLabel {
			get { return sslCheck.Text; }
			set { sslCheck.Text = value; }
		}
		public bool SslVisible {
			get { return sslCheck.Visible; }
			set { sslCheck.Visible = value; }
		}
	}
}
