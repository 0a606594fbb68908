/*
 * Serves as a base form for release add-ins. Its virtual members return defaults (release and
 * setup give false, dispose does nothing) for subclasses to override. It keeps settings as XML
 * files in a folder under the user's Personal folder. SaveAsXML and LoadFromXML both build their
 * path from get_root plus inifile, so a subclass must set inifile before calling either. get_root
 * creates the folder when it is missing.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace mivoTro
{
    public class protoRelease : Form, IRelease
    {

        /// <summary>
        /// Static, so one settings object is shared by every form of this class and its subclasses.
        /// </summary>
        protected static settings setting;
        protected class settings
        {
            
        }

        public protoRelease()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Static, so it is shared by every instance.
        /// </summary>
        protected static bool connected = false;
        /// <summary>
        /// Starts with a backslash because get_root appends it directly to the Personal folder
        /// path.
        /// </summary>
        protected string dll_folder = "\\Focus_Infinity\\addinXMLs";
        protected string inifile = "";
        /// <summary>
        /// -1 is the starting value before any filter is chosen.
        /// </summary>
        protected int filter_no = -1;
        protected Point location = new Point(0,0);

        /// <summary>
        /// 最初に実装
        /// シャッターを切る
        /// </summary>
        /// <param name="sec"></param>
        /// <returns></returns>
        public virtual bool release(int sec) { return false; }



        /// <summary>
        /// 最初に実装
        /// 接続状態の取得
        /// </summary>
        public virtual bool connect { get; set; }


        /// <summary>
        /// 最初に実装
        /// セットアップメニュー
        /// </summary>
        /// <returns></returns>
        public virtual bool setup() { return false; }


        /// <summary>
        /// 最初に実装
        /// 保存して終了
        /// </summary>
        public virtual void dispose() { }


        /// <summary>
        /// 最初に実装
        /// フィルター番号の読み書き
        /// </summary>
        public virtual int filter { get; set; }




        /// <summary>
        /// プレビュー位置
        /// </summary>
        public Point mylocation
        {
            set { location = value; }
            get { return location; }
        }





        /// <summary>
        /// XMLに記録
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="type"></param>
        protected void SaveAsXML(object obj, Type type)
        {
            string path = get_root() + inifile;

            try
            {
                // File.Delete does not throw when the file is absent, and FileMode.Create would
                // truncate an existing file anyway.
                File.Delete(path);
                //実行クラスのSettingsをXmlSerializerでstreamへ出力する
                using (System.IO.Stream strm = new System.IO.FileStream(path, System.IO.FileMode.Create))
                {
                    System.Xml.Serialization.XmlSerializer serializer = new XmlSerializer(type);
                    // Any failure is shown in a message box and not rethrown, so callers cannot
                    // tell that saving failed.
                    serializer.Serialize(strm, obj);
                }

            }
            catch (Exception err) { MessageBox.Show(err.ToString()); }

        }


        /// <summary>
        /// XMLから取得
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        protected object LoadFromXML(Type type)
        {
            object results;
            string path = get_root() + inifile;

            // Any failure, such as a missing file or malformed XML, falls to the catch. That
            // returns a new object from the type's parameterless constructor, so a type without
            // one throws there.
            try
            {
                // Streamオブジェクトを作る
                using (System.IO.Stream strm = new System.IO.FileStream(path, System.IO.FileMode.Open))
                {
                    // XmlSerializerオブジェクトを作成        
                    System.Xml.Serialization.XmlSerializer serializer = new XmlSerializer(type);  //XMLストリーミングクラスを選択
                    // DTD processing is prohibited and no resolver is set, so the settings file
                    // cannot pull in external entities.
                    XmlReader reader = XmlReader.Create(strm, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });

                    //ストリームデータをデシリアライズする
                    results = Convert.ChangeType(serializer.Deserialize(reader), type);  //Convert.ChangeType()を使ってキャストする(直接キャストできないので)
                }
            }
            catch { results = type.GetConstructor(new Type[] { }).Invoke(new object[] { }); }

            return results;
        }



        /// <summary>
        /// 設定ファイル類の場所を問い合わせる
        /// </summary>
        /// <returns></returns>
        protected string get_root()
        {
            string win_folder = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + dll_folder;

            DirectoryInfo di = new DirectoryInfo(win_folder);
            if (!di.Exists)
            { di.Create(); }

            // The trailing backslash lets inifile be appended as a bare file name.
            return win_folder + "\\";

        }


        /// <summary>
        /// これで初めてフォーム完成
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // protoRelease
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(116, 10);
            this.ControlBox = false;
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "protoRelease";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.TopMost = true;
            this.ResumeLayout(false);
        }

        protected IContainer components;

    }
}
