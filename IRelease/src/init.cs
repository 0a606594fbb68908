/*
 * Loads a plug-in DLL at run time and drives it through reflection, and separately lists which
 * DLLs in a folder contain a type implementing a named interface. actualrelease keeps the loaded
 * assembly, the plug-in object and its looked-up methods and properties in static fields, so every
 * actualrelease object shares one loaded plug-in. Setting path only records the DLL; setting
 * connect to true loads it through link, while connect = false or dispose calls the plug-in's own
 * dispose and clears the shared state. While nothing is loaded, each member returns a fixed
 * default instead of calling the plug-in.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Reflection;
using System.Drawing;
using MSScriptControl;

#region actual_release

namespace mivoTro
{
    /// <summary>
    /// フィルター等の外部ライブラリを呼ぶためのインターフェース
    /// </summary>
    public interface IRelease
    {
        /// <summary>
        /// シャッターを切る
        /// </summary>
        /// <param name="sec"></param>
        /// <returns></returns>
        bool release(int sec);

        /// <summary>
        /// 接続状態の取得
        /// </summary>
        bool connect { set;get; }

        /// <summary>
        /// セットアップメニュー
        /// </summary>
        /// <returns></returns>
        bool setup();

        /// <summary>
        /// 保存して終了
        /// </summary>
        void dispose();

        /// <summary>
        /// フィルター番号の読み書き
        /// </summary>
        int filter { set; get; }

    }


    //*************************************************
    //*************************************************

    /// <summary>
    /// 読み込むdllを決めて読み込む
    /// </summary>
    public class actualrelease : IRelease
    {
        /// <summary>
        /// MethodInfo用の列挙型
        /// </summary>
        enum method{release,setup,dispose};


        /// <summary>
        /// PropertyInfo用の列挙型
        /// </summary>
        enum property{connect,filter,xmlpath,mylocation}


        /// <summary>
        /// Static, so loading or disposing through one actualrelease replaces or clears the plug-in
        /// for every other one; Methods and Propertys are indexed by the integer values of the
        /// method and property enums.
        /// </summary>
        private static System.Reflection.Assembly assembly = null;
        private static object instance = null;
        private static System.Reflection.MethodInfo[]  Methods = null;
        private static System.Reflection.PropertyInfo[]  Propertys = null;


        

        /// <summary>
        /// Path of the DLL that the next connect = true loads; while it is empty, connect = true
        /// loads nothing.
        /// </summary>
        private string DLLfullpath = "";

        /// <summary>
        /// Passed to the plug-in's constructor: parent "abc" gives "\\abc\\addinXMLs", and an empty
        /// parent gives "\\addinXMLs".
        /// </summary>
        private string dll_folder = "";
        private bool make_inst = true;
        public actualrelease(string parent)
        {
            if (parent != "")
            {
                dll_folder = "\\" + parent;
            }
            dll_folder += "\\addinXMLs";
        }

        /// <summary>
        /// Same as the one-argument constructor, but also sets the bool handed to the plug-in's
        /// constructor, which otherwise is true.
        /// </summary>
        public actualrelease(string parent, bool make_inst)
        {
            this.make_inst = make_inst;
            if (parent != "")
            {
                dll_folder = "\\" + parent;
            }
            dll_folder += "\\addinXMLs";
        }

        System.Reflection.ConstructorInfo constructor;

        /// <summary>
        /// Loads the assembly at dll_path, takes the first type implementing an interface named
        /// IRelease, looks up its members by the enum names and constructs it; returns true only
        /// when an instance was created, and false for a missing file or any exception.
        /// </summary>
        private bool link(string dll_path)
        {
            FileInfo fi = new FileInfo(dll_path);


            if (fi.Exists)
            {
                try
                {
                    // A plug-in already loaded is disposed first, because the shared static fields
                    // are about to be overwritten.
                    if (instance != null)
                    {
                        dispose();
                    }

                    assembly = System.Reflection.Assembly.LoadFrom(dll_path);

                    Type[] t = assembly.GetTypes();
                    foreach (Type type in t)
                    {

                        if (type.GetInterface("IRelease") != null)
                        {


                            // One slot per enum value; if a lookup throws, for example on an
                            // overloaded name, the catch leaves that slot null.
                            Methods = new System.Reflection.MethodInfo[Enum.GetNames(typeof(method)).Length];
                            foreach (method m in Enum.GetValues(typeof(method)))
                            {
                                try { Methods[(int)m] = type.GetMethod(Enum.GetName(typeof(method), m)); }
                                catch {}
                            }

                            Propertys = new PropertyInfo[Enum.GetNames(typeof(property)).Length];
                            foreach (property m in Enum.GetValues(typeof(property)))
                            {
                                try { Propertys[(int)m] = type.GetProperty(Enum.GetName(typeof(property), m)); }
                                catch { }
                            }


                            // A type without a (string, bool) constructor leaves constructor null,
                            // so Invoke throws and the catch below disposes and lets the method
                            // return false.
                            constructor = type.GetConstructor(new Type[] { typeof(string) , typeof(bool) });
                            instance = constructor.Invoke(new object[] { 
                                dll_folder,make_inst
                            });

                            if (instance != null) { return true; }

                        }
                    }



                }
                catch (Exception err)
                {
                    Console.WriteLine(err.ToString());

                    dispose();
                }


            }
            return false;
        }


        /// <summary>
        /// 今使ってるのDLLのパスの読み書き
        /// </summary>
        public string path
        {
            // Changing the path while a plug-in is loaded disposes it, so the next connect = true
            // loads the new DLL; assigning the same path keeps the current one loaded.
            set
            {
                if (instance != null&&DLLfullpath != value)
                {
                    dispose();
                }
                DLLfullpath = value;
            }

            get
            {
                return DLLfullpath;
            }
        }


        /// <summary>
        /// シャッターを切る
        /// </summary>
        /// <param name="sec"></param>
        /// <returns></returns>
        public bool release(int sec)
        {
            // Forwards sec to the plug-in's release and unboxes its bool result; with nothing
            // loaded it returns false without calling anything.
            if (instance != null)
            {
                return (bool)Methods[(int)method.release].Invoke(instance, new object[] { sec });
            }
            return false;
        }

        /// <summary>
        /// 接続状態の取得
        /// </summary>
        public  bool connect
        {
            // True loads the DLL from path when nothing is loaded yet, false disposes the plug-in;
            // the value then reaches the plug-in's connect property only if an instance still
            // exists, so after false the plug-in gets its dispose call rather than connect =
            // false.
            set
            {
                if (value)
                {
                    // link's result is ignored here; a failed load leaves instance null, which
                    // skips the forwarding below.
                    if (instance == null && DLLfullpath != "")
                    {
                        link(DLLfullpath);
                    }
                }
                else
                {
                    if (instance != null)
                    {
                        dispose();
                    }
                     
                }


                if (instance != null && Propertys[(int)property.connect] != null)
                {	
                    Propertys[(int)property.connect].SetValue(instance, value, null);
                }

            }

            get
            {
                // Reads false when nothing is loaded or the plug-in has no connect property.
                return (instance != null && Propertys[(int)property.connect] != null)
                    ? (bool)Propertys[(int)property.connect].GetValue(instance, null)
                    :false;
            }
        }


        /// <summary>
        /// セットアップメニュー
        /// </summary>
        /// <returns></returns>
        public bool setup()
        {
            // Calls the plug-in's parameterless setup and unboxes its bool; returns false when
            // nothing is loaded.
            return (instance != null) ? (bool)Methods[(int)method.setup].Invoke(instance, new object[] { }) : false;
        }

        /// <summary>
        /// 保存して終了
        /// </summary>
        public void dispose()
        {
            // Calls the plug-in's dispose if it has one, then drops every shared reference so link
            // can load afresh; any exception is swallowed, and one thrown by the plug-in's dispose
            // skips the clearing, leaving the instance loaded.
            try
            {
                if (instance != null)
                {

                    System.Reflection.MethodInfo m = Methods[(int)method.dispose];
                    if (m != null)
                    {
                        m.Invoke(instance, new object[] { });
                    }

                    instance = null;
                    constructor = null;
                    Methods = null;
                    Propertys = null;
                    assembly = null;
                }
            }
            catch {}
        }

        /// <summary>
        /// フィルター番号の読み書き
        /// </summary>
        public int filter
        {
            get
            {
                // -1 stands for no plug-in or no filter property, and in that case the setter does
                // nothing.
                return (instance != null && Propertys[(int)property.filter] != null)
                    ? (int)Propertys[(int)property.filter].GetValue(instance, null)
                    : -1;
            }

            set
            {
                if (instance != null && Propertys[(int)property.filter] != null)
                {
                    Propertys[(int)property.filter].SetValue(instance, value, null);
                }
            }
        }

        /// <summary>
        /// プレビュー位置
        /// </summary>
        public Point mylocation
        {
            set
            {
                if (instance != null && Propertys[(int)property.mylocation] != null)
                {
                    Propertys[(int)property.mylocation].SetValue(instance, value, null);
                }
            }

            get
            {
                // Point(0,0) is returned when no plug-in or no mylocation property is available.
                return (instance != null && Propertys[(int)property.mylocation] != null)
                    ? (Point)Propertys[(int)property.mylocation].GetValue(instance, null)
                    : new Point(0,0);
            }

        }

  
    }

#endregion




    /// <summary>
    /// Finds candidate plug-in DLLs without linking them to actualrelease; the returned list holds
    /// file names, not full paths.
    /// </summary>
    public class sreach_DLLs
    {
        public static List<string> get_list(string folder,string interfacename)
        {
            Assembly assembly = null;
            // An empty interface name falls back to "IRelease".
            if (interfacename == "")
            { interfacename = "IRelease"; }

            List<string> list = new List<string>();


            // GetFiles runs outside the try, so a missing folder throws out to the caller instead
            // of giving an empty list.
            DirectoryInfo di = new DirectoryInfo(folder);
            FileInfo[] fi = di.GetFiles("*.dll");


            try
            {
                foreach (FileInfo item in fi)
                {
                    // The DLL named exactly IRelease.dll is not examined.
                    if (item.Name != "IRelease.dll")
                    {
                        // A DLL that fails to load is left out; the others stay in the list.
                        try
                        {
                            assembly = System.Reflection.Assembly.LoadFile(item.FullName);

                            Type[] t = assembly.GetTypes();
                            foreach (Type type in t)
                            {
                                // Matching is by interface name only, and break stops at the first
                                // matching type so each DLL name is added once.
                                if (type.GetInterface(interfacename) != null)
                                {
                                    list.Add(item.Name);
                                    break;
                                }
                            }
                        }
                        catch { }
                    }
                }
            }
            catch
            {
                // A failure outside the per-file try empties the list rather than returning a
                // partial one.
                list.Clear();
            }
            finally
            {
                assembly = null;
            }
            return list;
        }
    }
}
