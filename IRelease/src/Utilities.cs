/*
 * Wraps a utility driver from a DLL through reflection, in the same way Telescope does. link finds
 * the first type exposing an interface named IUtilities and builds it with its parameterless
 * constructor. DeviceType and Choose then forward to the cached members. Its static state is
 * separate from Telescope's, so both wrappers can load the same DLL at the same time.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Reflection;


namespace mivoTro
{
    public class Utilities : IUtilities
    {
        /// <summary>
        /// Shared by all Utilities objects. The array lengths 2 and 1 match the method and property
        /// enums.
        /// </summary>
        private static Assembly assembly = null;
        private static object instance = null;
        private static MethodInfo[] Methods = new MethodInfo[2];
        private static PropertyInfo[] Propertys = new PropertyInfo[1];


        /// <summary>
        /// MethodInfo用の列挙型
        /// </summary>
        enum method { Choose, Dispose };


        /// <summary>
        /// PropertyInfo用の列挙型
        /// </summary>
        enum property { DeviceType };

        string path = "";
        public Utilities(string path)
        {
            this.path = path;
            link();
        }

        /// <summary>
        /// Disposes only while the shared instance is still the one this object created.
        /// </summary>
        ~Utilities() { if (instance == linked) dispose(); }

        ConstructorInfo constructor;
        // The driver instance that this object's link made; a finalizer leaves a newer one alone.
        object linked = null;

        private bool link()
        {
            FileInfo fi = new FileInfo(path);

            // A missing file leaves any driver linked earlier in place and returns false.
            if (fi.Exists)
            {
                try
                {
                    if (instance != null)
                    {
                        dispose();
                    }

                    assembly = Assembly.LoadFrom(fi.FullName);

                    Type[] t = assembly.GetTypes();
                    foreach (Type type in t)
                    {

                        if (type.GetInterface("IUtilities") != null)
                        {

                            Methods[(int)method.Choose] = type.GetMethod("Choose");
                            Methods[(int)method.Dispose] = type.GetMethod("Dispose");

                            Propertys[(int)property.DeviceType] = type.GetProperty("DeviceType");

                            // Requires a public parameterless constructor; if it is absent, the
                            // null constructor throws and the catch disposes.
                            constructor = type.GetConstructor(new Type[] {});
                            instance = constructor.Invoke(new object[] {});


                            linked = instance;
                            if (instance != null) { return true; }

                        }
                    }



                }
                catch (Exception)
                {
                    dispose();
                }


            }
            return false;
        }


        /// <summary>
        /// Runs the driver's Dispose if it has one, then drops every cached reference.
        /// </summary>
        private void dispose()
        {
            try
            {
                if (instance != null)
                {

                    MethodInfo m = Methods[(int)method.Dispose];
                    if (m != null)
                    {
                        m.Invoke(instance, new object[] { });
                    }

                    instance = null;
                    constructor = null;
                    Methods = new MethodInfo[2];
                    Propertys = new PropertyInfo[1];
                    assembly = null;
                }
            }
            catch { }
        }

        /// <summary>
        /// Unboxes in the caller. DeviceType casts to string, so a null from the driver passes
        /// through as null.
        /// </summary>
        private object Get(int Property)
        {
            if (instance != null && Propertys[Property] != null)
            {
                return Propertys[Property].GetValue(instance, null);
            }
            throw new Exception("No Property");
        }


        private void Set(int Property, object value)
        {
            if (instance != null && Propertys[Property] != null)
            {
                Propertys[Property].SetValue(instance, value, null);
            }
            else
            {
                throw new Exception("No Property");
            }

        }

        public string DeviceType
        {
            get
            {
                return (string)Get((int)property.DeviceType);
            }
            set
            {
                Set((int)property.DeviceType, value);
            }
        }

        /// <summary>
        /// In the example, an empty id is passed, and the returned string becomes Telescope's COM
        /// argument. A non-string return throws InvalidCastException.
        /// </summary>
        public string Choose(string driver_ID)
        {
            if (instance != null && Methods[(int)method.Choose] != null)
            {
                return (string)Methods[(int)method.Choose].Invoke(instance, new object[] { driver_ID });
            }
            throw new Exception("No Method");
        }
    }



}
