/*
 * Copies property values by name using reflection, either from any object into a DataRow or from
 * one object into a new instance of another type. Both compare names loosely: the DataRow mapper
 * adjusts the case of the first letter, and the object mapper ignores case entirely.
 */
using LorveLin.CustomMapper;
using LorveLin.Model;
using System;

namespace LorveLin.CustomMapper
{
    class AutoMapperCustom
    {
        /// <summary>
        /// A value is written only when the row's own type has a property of that name, as typed
        /// DataRow classes have for their columns. It tries the name as is, or with an upper-case
        /// first letter when CapitalizeFirstLetter is set, then with a lower-case first letter. The
        /// property named by omitCol, in any case, is skipped.
        /// </summary>
        public static System.Data.DataRow MapAppTypes<TSource>(System.Data.DataRow dest, 
                                         TSource source, 
                                         bool CapitalizeFirstLetter = false, 
                                         string omitCol ="")
        {
            if (source != null)
            {
                foreach (var srcprop in source.GetType().GetProperties())
                {
                    var propValue = srcprop.GetGetMethod().Invoke(source, null);
                    string name = srcprop.Name;
                    if (!(omitCol.ToLower() == srcprop.Name.ToLower()))
                    {
                        if (CapitalizeFirstLetter) // API sql columns have lower case first letter
                        {
                            name = char.ToUpper(srcprop.Name[0]) + srcprop.Name.Substring(1);
                        }  
                        var destprop = dest.GetType().GetProperty(name);
                        if (destprop != null) { dest[name] = propValue; }
                        else {
                            name = char.ToLower(srcprop.Name[0]) + srcprop.Name.Substring(1);
                            var destprop2 = dest.GetType().GetProperty(name);
                            if (destprop2 != null) { dest[name] = propValue; }
                        }
                    }
                }
            }
            return dest;
        }

        /// <summary>
        /// Copies only properties declared on the source's runtime type itself, not inherited ones,
        /// into the first destination property with the same name ignoring case. DBNull becomes
        /// null, and a null value leaves the destination's default in place.
        /// </summary>
        public static TDestination MapAppTypes<TSource, TDestination>(TSource source)
                where TDestination : class, new()
        {
            TDestination dest = new TDestination();
            if (source != null)
            {
                foreach (var srcprop in source.GetType().GetProperties())
                {
                    if (srcprop.DeclaringType.Equals(source.GetType()))
                    {
                        var propValue = srcprop.GetGetMethod().Invoke(source, null);
                        if (propValue == DBNull.Value) propValue = null;
                        foreach (var destProp in dest.GetType().GetProperties())
                        {
                            if (destProp.Name.ToLower() == srcprop.Name.ToLower())
                            {
                                if (propValue == null)
                                {
                                    break;
                                }
                                destProp.GetSetMethod().Invoke(dest, new object[] { propValue });
                                break;
                            }
                        }

                    }
                }
            }
            return dest;
        }

        public static void Configure(AlvebexModel db_model)
        {
        }

    }
}
