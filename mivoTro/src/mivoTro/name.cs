/*
 * Reads the executing assembly's trademark and product attributes to get the application's display
 * name and its settings folder name, and returns a fixed default when an attribute is absent.
 */
using System;

namespace mivoTro
{
    /// <summary>
    /// アプリケーションの名前を得る
    /// </summary>
    public class Name
    {
        /// <summary>
        /// アプリケーションの名前を得る
        /// </summary>
        public static string myname()
        {
            System.Reflection.Assembly myA
                = System.Reflection.Assembly.GetExecutingAssembly();
            Object[] obj = myA.GetCustomAttributes(true);
            foreach (Object attr in obj)
            {
                // The match is on the exact attribute type. The first trademark found is
                // returned with surrounding spaces trimmed.
                if (attr.GetType()
                    == typeof(System.Reflection.AssemblyTrademarkAttribute))
                {
                    return ((System.Reflection.AssemblyTrademarkAttribute)attr).Trademark.Trim();
                }
            }
            return "β-ZENRELOR focuser";
        }
        /// <summary>
        /// アプリケーションの名前を得る
        /// </summary>
        public static string foldername()
        {
            System.Reflection.Assembly myA
                = System.Reflection.Assembly.GetExecutingAssembly();
            Object[] obj = myA.GetCustomAttributes(true);
            foreach (Object attr in obj)
            {
                // The same search for the product attribute, whose value names the folder that
                // Dai1math.xml_path builds under the user's documents.
                if (attr.GetType()
                    == typeof(System.Reflection.AssemblyProductAttribute))
                {
                    return ((System.Reflection.AssemblyProductAttribute)attr).Product.Trim();
                }
            }
            return "β-ZENRELOR_Focuser";
        }
   }
}
