/*
 * Holds two value types. settings stores a focusing motor's positions, status flags, temperatures
 * and tuning values, and its constructor fills in defaults. response is a report with a timestamp,
 * a header byte and a body. Because both are structs with array fields, copies share the same
 * arrays.
 */
using System;
using System.Runtime.InteropServices; // Marshal, DllImport

namespace mivoTro {

// モーター情報
	public struct settings {
		/// <summary>
		/// Sets the length of the preset array.
		/// </summary>
		public const int NOofPoint = 4;
		// 現在位置
		public int  current_position;
		// 直前位置
		public int  previous_position;
		// 移動目標位置
		public int  terminal_position;
		// 浮動小数点現在位置
		public double Dcurrent_position;
		// 浮動小数点直前位置
		public double Dprevious_position;
		// コントローラ接続
		public bool is_wired;
		// ホールド状態
		public bool is_hold;
		// 原点位置状態
		public bool is_org;
		// Battery Operation状態
		public bool is_BATope;
		// 冷却ファン状態
		public bool is_FANon;
		// ドライブ方式
		public byte drive_mode;
		// ステップずらしサイズ
		public byte step_size;
		// モーター電流
		public byte break_current;
		// ビットフラグ
		public byte bit_flags;
		// 方向
		public byte direction;
		// 温度オフセット
		public byte temp_offset;
		// 温度オフセット2
		public byte temp_offset2;
		// 温度オフセット3
		public byte temp_offset3;
		// 計測順番のずらしT
		public byte deltaT;
		// 計測にかける時間
		public byte still_time;
		// 全ストローク
		public int span;
		// 原点からのオフセット
		public int org_offset;
		// 後退ステップ数
		public int backstep;
		// プリセット領域
		public int[] preset;
		// プリセット参照ポインタ
		public int pointer;
		// 温度1
		public double Temp1;
		// 温度2
		public double Temp2;
		// 温度3
		public double Temp3;
		// ステップ/mm
		public int immpp;
		// バックラッシュ幅
		public int backlash;
		// 最速移動速度
		public int maxpps;
		// 最遅移動速度
		public int minpps;
		// トルク
		public byte[] TQs;
		// 位置補正値
		public int[] poffsets;
		// アブソリュートでの原点後退値
		public int getback_rate;
		// Position Offset 
		public double tension_offset;
		// speed profile offset
		public double tension_offset2;

		// move command判定フラグ
		public bool moving;
		// ステータスLEDのpower on点灯時間
		public int powertimer;
		// 冷却ファンの稼動時間
		public int fantimer;
		// バッテリードライブ時に使用する最大動作速度[pps]
		public byte batmaxrate;
		// 移動時のバックラッシュステップ数
		public int backlash_steps;

		// 初期値の設定
		public settings(byte init) {
			// Every field is assigned here, as a struct constructor requires. new settings()
			// without an argument leaves preset, TQs and poffsets null.
			current_position = 0;
			terminal_position = 0;
			previous_position = 0;
			Dcurrent_position = 0.0;
			Dprevious_position = 0.0;
			is_wired = false;
			is_hold = false;
			is_org = false;
			is_BATope = false;
			is_FANon = false;
			drive_mode = 0;
			step_size = 7;
			break_current = 0;
			bit_flags = 0;
			direction = 0;
			temp_offset = 128;
			temp_offset2 = 128;
			temp_offset3 = 128;
			deltaT = 30;
			still_time = 10;
			span = 192307;
			org_offset = 0;
			backstep = 961;
			preset = new int[NOofPoint];
			// Starts at -1, which is outside preset's index range 0 to 3.
			pointer = -1;
			Temp1 = 0.0;
			Temp2 = 0.0;
			Temp3 = 0.0;
			immpp = 52;
			backlash = 384;
			maxpps = 18000;
			minpps = 100;
			// Three torque bytes, all 1, and three position offsets that start at zero.
			TQs = new byte[] { 1, 1, 1 };
			poffsets = new int[3];
			getback_rate = 120;
			tension_offset = 1.2;
			tension_offset2 = 0.12;
			moving = false;
			powertimer = 10;
			fantimer = 600;
			batmaxrate = 43;
			backlash_steps = 0;
		}
	}
	// レポート
	[StructLayout(LayoutKind.Sequential)]
	public struct response {
		public long tick;			// 時間
		public byte header;	// ヘッダー
		public byte[] body;	// ボディ
		public response(byte header, int length) {
			// Environment.TickCount is the int count of milliseconds since the system started,
			// widened here to long. It turns negative after about 24.9 days.
			tick = Environment.TickCount;
			this.header = header;
			// The Length property counts the header byte plus the body, so a body of 8 bytes gives
			// 9.
			this.body = new byte[length];
		}
		// 受信データ長
		public int Length { get { return body.Length + 1; } }
	}
}
