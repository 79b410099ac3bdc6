/*
 * Puts a caption above a CustomTextBox and passes Text, Allows and AntiAllows straight through, so
 * a form can set the character filter without reaching the inner box. The box's TextChanged is
 * raised again as this control's own.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace Fenrotec.OverSsl {
	/// <summary>
	/// ラベル付きのCustomTextBox。
	/// </summary>
	public class LabeledCustomTextBox : UserControl {
		private Label label = new Label();
		private CustomTextBox textBox = new CustomTextBox();
		public LabeledCustomTextBox() {
			label.Dock = DockStyle.Top;
			label.AutoSize = true;
			textBox.Dock = DockStyle.Top;
			textBox.TextChanged += delegate(object sender, EventArgs e) { OnTextChanged(e); };
			//後に追加したものが上に並ぶ
			Controls.Add(textBox);
			Controls.Add(label);
		}
		public string Label {
			get { return label.Text; }
			set { label.Text = value; }
		}
		public char[] Allows {
			get { return textBox.Allows; }
			set { textBox.Allows = value; }
		}
		public bool AntiAllows {
			get { return textBox.AntiAllows; }
			set { textBox.AntiAllows = value; }
		}
		/// <summary>
		/// UserControl hides Text from the designer, and Browsable(true) shows this override again.
		/// </summary>
		[Browsable(true)]
		public override string Text {
			get { return textBox.Text; }
			set { textBox.Text = value; }
		}
	}
}
