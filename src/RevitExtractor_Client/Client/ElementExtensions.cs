using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Autodesk.RevitExtractor
{
    // Copied from Autodesk.Revit.DB.Element class where it is private   
    public static class ElementExtensions
    {
        /// <summary>
        /// Looks up a built-in parameter and reads it as a length; null when the element lacks the
        /// parameter.
        /// </summary>
        public static double? GetLengthPropertyValue(this Element element, BuiltInParameter builtInParameter)
        {
            return element.get_Parameter(builtInParameter).GetLength();
        }

        /// <summary>
        /// Same as the built-in overload, but the parameter is found by its shared-parameter Guid.
        /// </summary>
        public static double? GetLengthPropertyValue(this Element element, Guid parameterName)
        {
            return element.get_Parameter(parameterName).GetLength();
        }

        /// <summary>
        /// Returns null for a missing parameter and throws ArgumentException when its data type is
        /// not Length, so a non-length value is never returned as a length.
        /// </summary>
        public static double? GetLength(this Parameter parameter)
        {
            if (parameter == null)
            {
                return null;
            }

            if (parameter.Definition.GetDataType() != SpecTypeId.Length)
            {
                throw new ArgumentException("Parameter " + parameter.Definition.Name + " is not a \"Length\" value", nameof(parameter));
            }

            // AsDouble gives the value in Revit internal units (feet), with no conversion to
            // display units.
            return parameter.AsDouble();
        }
        /// <summary>
        ///   Get the values of parameters associated with element.
        /// </summary>
        /// <param element name="element">
        ///   Element.
        /// </param>
        /// <param element name="paramIds">
        ///   ICollection of the fixed Ids of the element parameters 
        ///   to extract with the element.
        /// </param>
        /// <returns>
        ///   Value of parameters that are fixed Id'ed, and whose values are not null. 
        /// </returns>
        public static IReadOnlyDictionary<ElementId, Object> GetAllParameterValues(
            this Element element, System.Collections.Generic.IEnumerable<ElementId> paramIds)
        {
            // A null element, or a Revit build without this non-public method, yields null instead
            // of throwing.
            if(element != null)
            {
                // The method is found by name and exact parameter type on Element; a renamed or
                // changed signature makes the lookup return null.
                var method = typeof(Element).GetMethod("GetAllParameterValues", BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[] { typeof(System.Collections.Generic.IEnumerable<ElementId>) }, null);
                if (method != null)
                {
                    // The "as" cast gives null if the returned object is not this dictionary type;
                    // exceptions thrown inside arrive wrapped in TargetInvocationException.
                    return method.Invoke(element, new object[] { paramIds }) as IReadOnlyDictionary<ElementId, object>;
                }
            }
            return null;
        }

        /// <summary>
        ///   Get the value strings of parameters associated with element.
        /// </summary>
        /// <param element name="element">
        ///   Element.
        /// </param>
        /// <param element name="paramIds">
        ///   The parameter fixed Ids.
        /// </param>
        /// <returns>
        ///   The value strings of parameters that are fixed Id'ed and whose values are not null.
        /// </returns>
        public static IReadOnlyDictionary<ElementId, string> GetAllParameterValueStrings(this Element element, System.Collections.Generic.IEnumerable<ElementId> paramIds)
        {
            if(element != null)
            {
                // Same reflective lookup as GetAllParameterValues, but for the string-valued
                // variant.
                var method = typeof(Element).GetMethod("GetAllParameterValueStrings", BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[] { typeof(System.Collections.Generic.IEnumerable<ElementId>) }, null);
                if (method != null)
                {
                    // A result of a different type becomes null through the "as" cast.
                    return method.Invoke(element, new object[] { paramIds }) as IReadOnlyDictionary<ElementId, string>;
                }
            }
            return null;
        }
    }
}
