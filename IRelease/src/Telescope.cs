/*
 * Wraps a telescope driver that is loaded from a DLL at run time and reaches every member through
 * reflection. The constructor calls link, which loads the assembly and picks the first type that
 * exposes an interface named ITelescope. It caches that type's methods and properties in arrays
 * indexed by the method and property enums, then builds an instance, passing the COM string. Each
 * public member checks the shared instance and its cached entry before invoking it, and throws "No
 * Method" or "No Property" when either is missing. The assembly, instance and caches are static,
 * so every Telescope object drives the same instance, and each new link disposes the previous one.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Reflection;



namespace mivoTro
{
    public class Telescope : ITelescope
    {
        /// <summary>
        /// MethodInfo用の列挙型
        /// </summary>
        enum method { GuideDirections, TelescopeAxes, PulseGuide, MoveAxis,Dispose };


        /// <summary>
        /// PropertyInfo用の列挙型
        /// </summary>
        enum property { Direction , GDirection , Connected ,has_telescope, CanPulseGuide, AtPark,
            IsPulseGuiding , GuideRateRightAscension ,GuideRateDeclination  };



        /// <summary>
        /// These are static and shared by all Telescope objects. The lengths 5 and 9 match the
        /// member counts of the method and property enums, so adding an enum member means enlarging
        /// both these arrays and the new arrays made in dispose.
        /// </summary>
        private static Assembly assembly = null;
        private static object instance = null;
        private static MethodInfo[] Methods = new MethodInfo[5];
        private static PropertyInfo[] Propertys = new PropertyInfo[9];


        string path = "";
        string COM = "";
        /// <summary>
        /// COM is handed to the driver's one-string constructor in link, so it must be set before
        /// link runs.
        /// </summary>
        public Telescope(string path,string COM)
        {
            this.path = path;
            this.COM = COM;
            link();
        }

        /// <summary>
        /// If link failed, linked stays null, and the finalizer calls dispose only while instance
        /// is also null, in which case dispose does nothing.
        /// </summary>
        ~Telescope() { if (instance == linked) dispose(); }

        ConstructorInfo constructor;
        // The driver instance that this object's link made; a finalizer leaves a newer one alone.
        object linked = null;
        
        /// <summary>
        /// Returns true once a driver instance exists. It returns false for a missing file, for an
        /// assembly with no matching type, or after any exception.
        /// </summary>
        private bool link()
        {
            FileInfo fi = new FileInfo(path);

            // For a path that does not exist, nothing is loaded and a driver linked earlier is
            // left running.
            if (fi.Exists)
            {
                try
                {
                    // A driver linked by any Telescope object has its Dispose run and the caches
                    // cleared before the new assembly loads.
                    if (instance != null)
                    {
                        dispose();
                    }

                    assembly = Assembly.LoadFrom(fi.FullName);

                    Type[] t = assembly.GetTypes();
                    foreach (Type type in t)
                    {
                        // The match is by simple interface name only, so any interface called
                        // ITelescope in the driver's assembly qualifies.
                        if (type.GetInterface("ITelescope") != null)
                        {

                            // A member the driver lacks is cached as null, and only its wrapper
                            // fails, at call time. An overloaded name makes GetMethod throw
                            // AmbiguousMatchException, which ends the link through the catch.
                            Methods[(int)method.GuideDirections] = type.GetMethod("GuideDirections");
                            Methods[(int)method.TelescopeAxes] = type.GetMethod("TelescopeAxes");
                            Methods[(int)method.PulseGuide] = type.GetMethod("PulseGuide");
                            Methods[(int)method.MoveAxis] = type.GetMethod("MoveAxis");
                            Methods[(int)method.Dispose] = type.GetMethod("Dispose");
                            
                            Propertys[(int)property.Direction] = type.GetProperty("Direction");
                            Propertys[(int)property.GDirection] = type.GetProperty("GDirection");
                            Propertys[(int)property.Connected] = type.GetProperty("Connected");
                            Propertys[(int)property.has_telescope] = type.GetProperty("has_telescope");
                            Propertys[(int)property.CanPulseGuide] = type.GetProperty("CanPulseGuide");
                            Propertys[(int)property.AtPark] = type.GetProperty("AtPark");
                            Propertys[(int)property.IsPulseGuiding] = type.GetProperty("IsPulseGuiding");
                            Propertys[(int)property.GuideRateRightAscension] = type.GetProperty("GuideRateRightAscension");
                            Propertys[(int)property.GuideRateDeclination] = type.GetProperty("GuideRateDeclination");

                            // The driver needs a public constructor taking one string. Otherwise
                            // constructor is null, Invoke throws, and the catch below handles it.
                            constructor = type.GetConstructor(new Type[] { typeof(string) });
                            
                            instance = constructor.Invoke(new object[] { COM });
                            

                            linked = instance;
                            if (instance != null)  { return true; }
                        }
                    }
                }
                catch (Exception)
                {
                    // An exception at any step stops the search. The driver's Dispose runs if an
                    // instance was built, and link returns false.
                    dispose();
                }
            }
            return false;
        }


        /// <summary>
        /// Clears the references only; an assembly loaded with LoadFrom stays in the AppDomain
        /// after assembly is set to null.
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
                    Methods = new MethodInfo[5];
                    Propertys = new PropertyInfo[9];
                    assembly = null;
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the boxed value, and callers unbox with an exact cast. A driver property typed
        /// long behind Direction would make (int) throw InvalidCastException.
        /// </summary>
        private object Get(int Property)
        {
            if (instance != null && Propertys[Property] != null)
            {
                return Propertys[Property].GetValue(instance, null);
            }
            throw new Exception("No Property");
        }


        /// <summary>
        /// value arrives boxed as the wrapper's C# type, so a driver property of a different type
        /// makes SetValue throw ArgumentException.
        /// </summary>
        private void Set(int Property,object value)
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


        /// <summary>
        /// Reads and writes the driver's property directly. The example program also changes it
        /// through TelescopeAxes.
        /// </summary>
        public int Direction
        {
            get
            {
                return (int)Get((int)property.Direction);
            }
            set
            {
                Set((int)property.Direction, value);
            }
        }

        public int GDirection
        {
            get
            {
                return (int)Get((int)property.GDirection);
            }
            set
            {
                Set((int)property.GDirection, value);
            }
        }


        public bool Connected
        {
            get
            {
                return (bool)Get((int)property.Connected);
            }
            set
            {
                Set((int)property.Connected, value);
            }
        }

        /// <summary>
        /// Read-only here, whether or not the driver's property has a setter.
        /// </summary>
        public bool has_telescope
        {
            get
            {
                return (bool)Get((int)property.has_telescope);
            }
        }

        public bool CanPulseGuide
        {
            get
            {
                return (bool)Get((int)property.CanPulseGuide);
            }
        }
       
        public bool AtPark
        {
            get
            {
                return (bool)Get((int)property.AtPark);
            }
        }
        
        public bool IsPulseGuiding
        {
            get
            {
                return (bool)Get((int)property.IsPulseGuiding);
            }
        }


        public double GuideRateRightAscension
        {
            get
            {
                return (double)Get((int)property.GuideRateRightAscension);
            }
            set
            {
                Set((int)property.GuideRateRightAscension, value);
            }
        }
        
        public double GuideRateDeclination 
        {
            get
            {
                return (double)Get((int)property.GuideRateDeclination);
            }
            set
            {
                Set((int)property.GuideRateDeclination, value);
            }
        }


        /// <summary>
        /// The name is passed through unchanged, for example "guideWest". Exceptions thrown inside
        /// the driver reach the caller wrapped in TargetInvocationException.
        /// </summary>
        public void GuideDirections(string name)
        {
            if (instance != null && Methods[(int)method.GuideDirections] != null)
            {
                Methods[(int)method.GuideDirections].Invoke(instance, new object[] { name });
            }
            else
            {
                throw new Exception("No Method");    
            }
        }


        public void TelescopeAxes(string name)
        {
            if (instance != null && Methods[(int)method.TelescopeAxes] != null)
            {
                Methods[(int)method.TelescopeAxes].Invoke(instance, new object[] { name });
            }
            else
            {
                throw new Exception("No Method");
            }
        }

        /// <summary>
        /// interval is boxed as int, so the driver's parameter must be int; the example passes 500.
        /// </summary>
        public void PulseGuide(int interval)
        {
            if (instance != null && Methods[(int)method.PulseGuide] != null)
            {
                Methods[(int)method.PulseGuide].Invoke(instance, new object[] { interval });
            }
            else
            {
                throw new Exception("No Method");
            }
        }

        /// <summary>
        /// rate is boxed as double; the example passes 0.5.
        /// </summary>
        public void MoveAxis(double rate)
        {
            if (instance != null && Methods[(int)method.MoveAxis] != null)
            {
                Methods[(int)method.MoveAxis].Invoke(instance, new object[] { rate });
            }
            else
            {
                throw new Exception("No Method");
            }
        }
    }



}
