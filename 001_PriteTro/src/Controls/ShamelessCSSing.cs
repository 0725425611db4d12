/*
 * Uses reflection on Xamarin.Forms internals to add entries to the CSS style property registry, so
 * stylesheets can set the given properties. Each tuple becomes a StylePropertyAttribute built from
 * its three values. That attribute is put in a one-element list and added under Item1 as the key.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace PriteTro.Controls
{
	public static class ShamelessCSSing
	{
		public static void RegisterStyle(IEnumerable<Tuple<string, System.Type, string>> registrations)
		{
			// Get the StyleProperties property of Xamarin.Forms.Internals.Registrar (this is a internal class)
			PropertyInfo styleProperties = typeof(Xamarin.Forms.Internals.Registrar).GetProperty("StyleProperties", BindingFlags.Static | BindingFlags.NonPublic);
			// If the internal property or its Add method cannot be found, the method returns
			// without registering anything.
			if (styleProperties != null)
			{
				object registrar = styleProperties.GetValue(null);
				var registerMethod = registrar.GetType().GetMethod("Add");
				if (registerMethod != null)
				{
					// This assembly contains the StylePropertyAttribute (marked as internal)
					var assem = typeof(Xamarin.Forms.StyleSheets.StyleSheet).Assembly;
					Type attributeType = assem.GetType("Xamarin.Forms.StyleSheets.StylePropertyAttribute");

					// Register style properties for resolution
 					Type listType = typeof(List<>).MakeGenericType(new[] { attributeType });
					
					foreach(var item in registrations)
					{
						var attributeList = (System.Collections.IList)Activator.CreateInstance(listType);
						// The tuple order must match the attribute constructor's parameters. Item1
						// is used both as a constructor argument and as the registry key.
						object attribute = Activator.CreateInstance(attributeType, new object[] { item.Item1, item.Item2, item.Item3 });
						attributeList.Add(attribute);
						registerMethod.Invoke(registrar, new object[] { item.Item1, attributeList });
					}
				}
			}
		}
	}
}
