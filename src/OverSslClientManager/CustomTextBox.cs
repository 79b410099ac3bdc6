/*
 * A TextBox that filters typed characters and pasted text against a character set before they
 * reach the control. WndProc catches WM_CHAR and WM_PASTE and sends each through OnChar or OnPaste
 * into the shared OnTextChanging check. It drops the message when that check reports the input
 * handled or cancelled. When Allows is set, OnTextChanging writes the permitted characters itself
 * and stops the default insert.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Security.Permissions;

namespace Fenrotec.OverSsl {
	public class CustomTextBox : System.Windows.Forms.TextBox {
		const string dec = "0123456789";
		const string hex = "0123456789abcdefABCDEF";
		/// <summary>
		/// DEC and HEX build a new array on each read, ready to assign to Allows; HEX accepts both
		/// letter cases.
		/// </summary>
		public char[] DEC {
			get { return dec.ToCharArray(); }
		}
		public char[] HEX {
			get { return hex.ToCharArray(); }
		}
		public CustomTextBox() {
		}
		#region タイプ入力加工
		// テキストボックスは、CTRL+V でペーストしても OnTextChanging に行って貰えない
		// WndProcをoverrideして、ペーストを払うみたい。
		/// <summary>
		/// 指定されたWindows メッセージを処理します。
		/// </summary>
		/// <param name="m">処理されるWindows メッセージ。 </param>
		[SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.UnmanagedCode)]
		protected override void WndProc(ref Message m) {
			switch(m.Msg) {
			case 0x0102:	//WM_CHAR:
				KeyPressEventArgs ea = new KeyPressEventArgs((char)m.WParam.ToInt32());
				OnChar(ea);
				// Returning without calling base.WndProc drops the keystroke.
				if(ea.Handled) return;
				break;
			case 0x0302:	//WM_PASTE:
				CancelEventArgs eb = new CancelEventArgs(false);
				OnPaste(eb);
				// Skipping base.WndProc stops the native paste, because OnTextChanging has already
				// inserted the filtered text.
				if(eb.Cancel) {
					return;
				}
				break;
			}
			base.WndProc(ref m);
		}
		/// <summary>
		/// 一字入力時のチェック。
		/// このオブジェクトが変更される場合、現在のコントロールのほかのチェック項目は
		/// 処理されません。コントロールで一字任せておきたい場合はTextBoxを使用してください。
		/// </summary>
		/// <param name="e">KeyPressEventArgsクラスのインスタンス</param>
		protected virtual void OnChar(KeyPressEventArgs e) {
			char key = e.KeyChar;
			//制御文字の場合は何もしない
			if(char.IsControl(key)) return;
			//処理結果
			CustomTextBoxTextChangingEventArgs ea = new CustomTextBoxTextChangingEventArgs(key.ToString());
			OnTextChanging(ea);//文字の変更
			e.Handled = ea.Handled;
		}

		/// <summary>
		/// クリップボードペースト時のチェック。
		/// このオブジェクトが変更される場合、現在のコントロールのほかのチェック項目は
		/// 処理されません。コントロールで一字任せておきたい場合はTextBoxを使用してください。
		/// </summary>
		/// <param name="e">CancelEventArgsクラスのインスタンス</param>
		protected virtual void OnPaste(CancelEventArgs e) {
			IDataObject data = Clipboard.GetDataObject();//ペーストデータ
			object text_data = data.GetData(DataFormats.Text);//テキスト情報
			// For clipboard content with no text, Cancel stays false and the native paste runs.
			if (text_data == null)
				return;
			CustomTextBoxTextChangingEventArgs ea = new CustomTextBoxTextChangingEventArgs(text_data.ToString());
			OnTextChanging(ea);//文字の変更
			e.Cancel = ea.Cancel;
		}
		#endregion

		#region TextChanging
		/// <summary>
		/// 入力可能な文字
		/// </summary>
		public char[] Allows { get; set; }
		/// <summary>
		/// 否定で入力可能かどうか
		/// ※trueの場合、Allowsに指定した文字以外が入力可
		/// </summary>
		public bool AntiAllows { get; set; }

		/// <summary>
		/// 文字変更時のチェック
		/// このオブジェクトが変更される場合、現在のコントロールのほかのチェック項目は
		/// 処理されません。コントロールで一字任せておきたい場合はTextBoxを使用してください。
		/// </summary>
		/// <param name="e">CustomTextBoxTextChangingEventArgsクラスのインスタンス</param>
		protected virtual void OnTextChanging(CustomTextBoxTextChangingEventArgs e) {
			string text = e.InputText;//入力された文字列
			string allow = string.Empty;
			if(Allows != null && !e.Cancel) {
				for(int i = 0; i < text.Length; i++) {//クリップボードの文字列をチェック
					bool unlisted = true;
					foreach(char a in Allows) {
						if(text[i] == a) {
							unlisted = false;
							break;
						}
					}
					// A character is kept when it is listed and AntiAllows is false, or unlisted
					// and AntiAllows is true; with Allows = DEC, pasting "a1b2" keeps "12".
					if(unlisted == AntiAllows) {
						allow += text[i];
					}
				}
				int point = SelectionStart;
				// This replaces the selection with the kept text: with Text "9999", SelectionStart
				// 1, SelectionLength 2 and allow "12", the result is "9129".
				string str = this.Text.Remove(point, SelectionLength).Insert(point, allow);//キャレットの位置に挿入
				// The cut applies to the whole result, so original text after the caret can be
				// lost.
				if(str.Length > MaxLength)
					str = str.Substring(0, MaxLength);
				this.Text = str;
				SelectionStart = point + allow.Length;
				// Cancel marks the text as already applied; when Allows is null, nothing is set
				// and the default input runs.
				e.Cancel = true;
			}
		}
		#endregion
	}
}
