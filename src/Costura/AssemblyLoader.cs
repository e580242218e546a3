/*
 * Serves assemblies that the runtime cannot find from resources embedded in the executing
 * assembly. Attach hooks the current AppDomain's AssemblyResolve event, so each failed load
 * reaches ResolveAssembly. ResolveAssembly first reuses an already loaded assembly with the same
 * simple name and culture. Failing that, it looks up the lowercase, culture-prefixed name in
 * static resource maps, inflates ".zip" resources, and loads the bytes, with symbols when those
 * are mapped. Names that yield nothing go into a shared negative cache, so later requests for them
 * return null at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;

namespace Costura
{
	[global::System.Runtime.CompilerServices.CompilerGenerated]
	static class AssemblyLoader
	{
		/// <summary>
		/// Keyed by the full requested display name, so two versions of the same simple name are
		/// cached separately.
		/// </summary>
		static readonly Dictionary<string, bool> nullCache = new Dictionary<string, bool>();
		/// <summary>
		/// Keys are lowercase simple names, prefixed with "culture." for satellite assemblies, and
		/// values are manifest resource names; symbolNames uses the same keys but nothing in this
		/// class adds to it.
		/// </summary>
		static readonly Dictionary<string, string> assemblyNames = new Dictionary<string, string>();
		static readonly Dictionary<string, string> symbolNames = new Dictionary<string, string>();

		static AssemblyLoader()
		{
			// Lowercase key because ReadFromEmbeddedResources lowercases the requested name before
			// lookup.
			assemblyNames.Add("ionic.zip", "costura.ionic.zip.dll.zip");
		}

		public static void Attach()
		{
			AppDomain.CurrentDomain.AssemblyResolve += (sender, e) => ResolveAssembly(e.Name);
		}

		public static Assembly ResolveAssembly(string assemblyName)
		{
			if (nullCache.ContainsKey(assemblyName))
			{
				return null;
			}
			var requestedAssemblyName = new AssemblyName(assemblyName);

			// A match ignores version, so an already loaded copy wins over the embedded bytes.
			var existingAssembly = ReadExistingAssembly(requestedAssemblyName);
			if (existingAssembly != null)
			{
				return existingAssembly;
			}

			var assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, requestedAssemblyName);
			if (assembly == null)
			{
				// Recorded before the retargetable fallback, so the next request for this name
				// returns null without searching again.
				nullCache.Add(assemblyName, true);
				// When it is an WPF localization file, returning null is just fine
				// WindowsFormsLibrary8.resources, Version=0.0.0.0, Culture=de, PublicKeyToken=null
				if (requestedAssemblyName.Flags == AssemblyNameFlags.Retargetable)
				{
					assembly = Assembly.Load(requestedAssemblyName);
				}
			}

			return assembly;
		}

		/// <summary>
		/// Mapping null to empty lets a neutral request match a loaded neutral assembly, whose
		/// culture name is empty.
		/// </summary>
		static string CultureToString(CultureInfo culture)
		{
			if (culture == null)
			{
				return string.Empty;
			}
			return culture.Name;
		}

		static Assembly ReadExistingAssembly(AssemblyName name)
		{
			AppDomain currentDomain = AppDomain.CurrentDomain;
			var loadedAssemblies = currentDomain.GetAssemblies();

			var cultureToString = CultureToString(name.CultureInfo);
			foreach (var loadedAssembly in loadedAssemblies)
			{
				var loadedAssemblyName = loadedAssembly.GetName();

				// Older versions of mscorlib don't support the culture property.
				if (string.Equals(loadedAssemblyName.Name, name.Name, StringComparison.InvariantCultureIgnoreCase)
					&& string.Equals(CultureToString(loadedAssemblyName.CultureInfo), cultureToString, StringComparison.InvariantCultureIgnoreCase))
				{
					return loadedAssembly;
				}
			}
			return null;
		}

		static void CopyTo(Stream source, Stream destination)
		{
			// The loop stops only when Read returns 0, which marks the end of the source.
			byte[] array = new byte[81920];
			int count;
			while ((count = source.Read(array, 0, array.Length)) != 0)
			{
				destination.Write(array, 0, count);
			}
		}

		static Stream LoadStream(string fullname)
		{
			var currentAssembly = Assembly.GetExecutingAssembly();
			// ".zip" resources are raw deflate data, inflated fully into memory and rewound to
			// position 0; the using blocks dispose the resource and deflate streams but not the
			// returned MemoryStream.
			if (fullname.EndsWith(".zip"))
			{
				using (var stream = currentAssembly.GetManifestResourceStream(fullname))
				using (var deflateStream = new DeflateStream(stream, CompressionMode.Decompress))
				{
					var memStream = new MemoryStream();
					CopyTo(deflateStream, memStream);
					memStream.Position = 0;
					return memStream;
				}
			}
			return currentAssembly.GetManifestResourceStream(fullname);
		}

		static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
		{
			string resourceName;
			// Null means the name is not embedded, and callers treat it that way.
			if (resourceNames.TryGetValue(name, out resourceName))
			{
				return LoadStream(resourceName);
			}
			return null;
		}

		static byte[] ReadStream(Stream stream)
		{
			// Sizing from Length needs a seekable stream, which both LoadStream branches return.
			var buffer = new byte[stream.Length];
			stream.Read(buffer, 0, buffer.Length);
			return buffer;
		}

		static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
		{
			// Example: "Foo" with culture "de" becomes "de.foo"; with no culture it stays "foo".
			var name = requestedAssemblyName.Name.ToLowerInvariant();
			if (requestedAssemblyName.CultureInfo != null && !string.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
			{
				name = requestedAssemblyName.CultureInfo.Name + "." + name;
			}

			byte[] assemblyData;

			using (var stream = LoadStream(assemblyNames, name))
			{
				if (stream == null)
				{
					return null;
				}

				assemblyData = ReadStream(stream);
			}

			using (var stream = LoadStream(symbolNames, name))
			{
				if (stream != null)
				{
					var symbolsData = ReadStream(stream);
					return Assembly.Load(assemblyData, symbolsData);
				}
			}

			return Assembly.Load(assemblyData);
		}
	}
}
