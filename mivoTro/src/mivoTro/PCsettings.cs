/*
 * Holds the measurement and display parameters and stores them as XML. `PCsettingsFile.load` falls
 * back to defaults whenever reading fails, and `save` writes the file back, creating the folder
 * first.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace mivoTro
{
	// 測定パラメータ
	public struct PCsettings
	{
		// 既定評価レベル (0..8 で 10%..90%)
		public int slicelevel;
		// 評価レベル自動決定
		public bool autolevel;
		// 移動後の待ち時間 [秒]
		public int waitting_time;
		// 焦点移動方向 (true でマイナス方向へステップ)
		public bool approach;
		// 撮影アドイン
		public string releaseAddin;
		// FIT ダークレベル (最小輝度からの累積頻度)
		public double FITS_dark_trim;
		// FIT ハイライトレベル (最大輝度からの累積頻度)
		public double FITS_bright_trim;
		// FITファイルのレベルを使用
		public bool use_existent;
		// スコープ枠色 RGB
		public byte[] scopecolor;
		// オートフォーカス枠色 RGB
		public byte[] autocolor;
		// 画像フォルダー
		public string target_folder;
		// 最初の画像待ち時間 [秒]
		public int expiration;
		// ファインダー外円・内円直径 (対角長との比率)
		public float finder_dia_out;
		public float finder_dia_in;
		// 星と見なす最低輝度 (1チャンネル当たり)
		public int senselevel;
		// 測定枠を星の中心に合わせる
		public bool usecetering;
		// 暗点指向
		public bool darkpoint;
		// 重心計算の閾値 (輝度幅に対する比率)
		public double darklevel;
		public double brightlevel;
		// 輝点を中心に重み付けする
		public bool usebrightest;
		// 重み付け半径 [幅に対する%]
		public double radius;
		// 重心計算の感度
		public int sensitization;
		// 適合誤差の上限
		public double fiterrlimit;

		// 初期値の設定
		public PCsettings(byte init)
		{
			slicelevel = 4;
			autolevel = false;
			waitting_time = 2;
			approach = false;
			releaseAddin = "none";
			FITS_dark_trim = 0.2;
			FITS_bright_trim = 0.0001;
			use_existent = false;
			// Read by index 0 to 2 as R, G and B in `Focuser.get_defcolor`.
			scopecolor = new byte[] { 255, 215, 0 };
			autocolor = new byte[] { 255, 215, 0 };
			target_folder = "";
			expiration = 30;
			finder_dia_out = 0.4F;
			finder_dia_in = 0.15F;
			senselevel = 30;
			usecetering = true;
			darkpoint = false;
			darklevel = 0.5;
			brightlevel = 0.5;
			usebrightest = true;
			radius = 25;
			sensitization = 1;
			fiterrlimit = 0.05;
		}
	}
	// 測定パラメータの保存先
	public class PCsettingsFile
	{
		/// <summary>
		/// `current` is a field, so callers can change its members in place through
		/// `PCset.current`.
		/// </summary>
		public PCsettings current = new PCsettings(0);

		private static string xml_file()
		{
			return Path.Combine(Dai1math.xml_path(), "PCsettings.xml");
		}
		// XMLから読む。無いか読めなければ初期値
		public void load()
		{
			// Any failure, such as a missing file or bad XML, is caught and replaced by the
			// defaults.
			try
			{
				using (Stream st = new FileStream(xml_file(), FileMode.Open))
				{
					current = (PCsettings)new XmlSerializer(typeof(PCsettings)).Deserialize(st);
				}
			}
			catch
			{
				current = new PCsettings(0);
			}
		}
		// XMLに記録
		public void save()
		{
			// The folder is created first; `FileMode.Create` overwrites an existing file.
			Directory.CreateDirectory(Dai1math.xml_path());
			using (Stream st = new FileStream(xml_file(), FileMode.Create))
			{
				new XmlSerializer(typeof(PCsettings)).Serialize(st, current);
			}
		}
	}
}
