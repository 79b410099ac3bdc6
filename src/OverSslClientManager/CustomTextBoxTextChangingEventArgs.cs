using System;
using System.ComponentModel;

namespace Fenrotec.OverSsl {
	/// <summary>
	/// CustomTextBoxの文字変更時のイベント引数。
	/// Handled と Cancel は同じフラグで、変更済みの文字を基のテキストボックスに二重に入れさせない。
	/// </summary>
	public class CustomTextBoxTextChangingEventArgs : CancelEventArgs {
		public CustomTextBoxTextChangingEventArgs(string inputText) {
			InputText = inputText;
		}
		/// <summary>
		/// 入力された文字列
		/// </summary>
		public string InputText { get; private set; }
		public bool Handled {
			get { return Cancel; }
			set { Cancel = value; }
		}
	}
}
