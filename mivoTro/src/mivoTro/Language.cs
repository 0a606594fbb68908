/*
 * Translates interface strings. When the UI language is Japanese, texts pass through unchanged.
 * Otherwise they are looked up in a tab-separated English.txt beside the executable, and any text
 * missing from it is kept as it is. The static `now` remembers the last instance for `get_string`.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace mivoTro
{
	/// <summary>
	/// 表示文字列の言語変換。日本語ではそのまま、他の言語では英語表を引く
	/// </summary>
	public class Language
	{
		/// <summary>
		/// Set by each constructor; `get_string` builds a new instance when none exists yet.
		/// </summary>
		private static Language now;
		private Dictionary<string, string> table = new Dictionary<string, string>();
		// UI カルチャの2文字言語コード
		public string current_language;

		public Language()
		{
			current_language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
			if (current_language != "ja")
			{
				// 英語表: 1行に「日本語 TAB 英語」
				string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "English.txt");
				if (File.Exists(file))
				{
					foreach (string line in File.ReadAllLines(file))
					{
						string[] pair = line.Split('\t');
						// Lines without exactly one tab are ignored, and a later duplicate key
						// overwrites an earlier one.
						if (pair.Length == 2) table[pair[0]] = pair[1];
					}
				}
			}
			now = this;
		}
		/// <summary>
		/// 文字列を変換する。%r%n は改行になる
		/// </summary>
		public string get_massage(string text)
		{
			if (text == null) return null;
			string buf;
			if (table.TryGetValue(text, out buf)) text = buf;
			// The replacement comes after the lookup, so both the source and the translated text
			// may contain %r%n.
			return text.Replace("%r%n", "\r\n");
		}
		/// <summary>
		/// 直前に作られた変換で文字列を変換する
		/// </summary>
		public static string get_string(string text)
		{
			return (now != null ? now : new Language()).get_massage(text);
		}
		/// <summary>
		/// コントロールの表示文字列を子コントロールまで変換する
		/// </summary>
		public void convert(Control.ControlCollection controls)
		{
			convert(controls, null);
		}
		public void convert(Control.ControlCollection controls, ToolStripItemCollection items)
		{
			if (controls != null)
			{
				foreach (Control c in controls)
				{
					string text = get_massage(c.Text);
					// Text is assigned only when it changed. Recursion covers nested child
					// controls.
					if (text != c.Text) c.Text = text;
					convert(c.Controls, null);
				}
			}
			if (items == null) return;
			foreach (ToolStripItem item in items)
			{
				item.Text = get_massage(item.Text);
				// Drop-down menus are translated recursively, with no controls passed.
				if (item is ToolStripDropDownItem) convert(null, ((ToolStripDropDownItem)item).DropDownItems);
			}
		}
	}
	/// <summary>
	/// 画像ファイルの情報
	/// </summary>
	public class PositionIndex
	{
		/// <summary>
		/// 画像ファイルが書かれた時刻
		/// </summary>
		public static DateTime get_File_date(string path, ref string comment, string folder)
		{
			// Returns the file's local last-write time.
			return File.GetLastWriteTime(path);
		}
	}
}
