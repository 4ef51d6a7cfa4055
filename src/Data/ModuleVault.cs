using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Launcher.Data.Json;
using Launcher.Utils;
using UnityEngine;

namespace Launcher.Data
{
	/// <summary>
	/// The installed modules, kept in the file Paths.ModulesFilePath: XML, or a JSON array for a
	/// launcher older than 1.3.1, which reads only that form.
	/// </summary>
	public class ModuleVault
	{
		private readonly List<Module> modules;

		private ModuleVault(List<Module> modules)
		{
			this.modules = modules;
			LauncherModule = new Module("garrilia", "launcher")
			{
				LocalVersion = LauncherVersion.GetVersion(),
				LocalPath = Paths.LauncherPath
			};
		}

		public Module LauncherModule { get; }

		/// <summary>
		/// Reads either form of the modules file; a missing or unreadable file gives an empty vault.
		/// </summary>
		public static ModuleVault DeserializeModules()
		{
			string contents = FileUtils.GetTextFileContents(Paths.ModulesFilePath);
			List<Module> modules = new List<Module>();

			if(!string.IsNullOrEmpty(contents))
			{
				try
				{
					modules = contents.TrimStart().StartsWith("[")
						? JSONObject.Parse(contents).List.Select(Module.FromJSONObject).ToList()
						: XmlConverter.Deserialize<List<Module>>(contents);
				}
				catch(Exception e)
				{
					Debug.LogWarning("Couldn't read the modules file: " + e);
				}
			}

			return new ModuleVault(modules);
		}

		/// <summary>
		/// The stored module, or a new one at version 0.0.0.
		/// </summary>
		public Module GetModule(string company, string module)
		{
			string key = Module.GetKey(company, module);
			return modules.FirstOrDefault(m => m.Key == key) ?? new Module(company, module);
		}

		public Stack<Module> GetModuleStack()
		{
			return new Stack<Module>(modules);
		}

		/// <summary>
		/// Replaces the stored module with the same key; a module not stored is left out.
		/// </summary>
		public void UpdateModule(Module module)
		{
			int index = modules.FindIndex(m => m.Key == module.Key);

			if(index >= 0)
				modules[index] = module;
		}

		public void StoreModule(Module module)
		{
			if(!modules.Exists(m => m.Key == module.Key))
				modules.Add(module);

			UpdateModule(module);
		}

		public void SerializeModules()
		{
			File.WriteAllText(Paths.ModulesFilePath, XmlConverter.Serialize(modules));
			modules.ForEach(m => m.WriteXmlToDisk());
		}

		public void SerializeModulesAsJson()
		{
			JSONObject array = new JSONObject(JSONObject.Type.Array);
			modules.ForEach(m => array.Add(m.ToJSONObject()));

			File.WriteAllText(Paths.ModulesFilePath, array.ToString());
			modules.ForEach(m => m.WriteJsonToDisk());
		}

		/// <summary>
		/// True only when the module's executable is on disk.
		/// </summary>
		public bool VerifyModuleIsLaunchable(ref Module module)
		{
			return !string.IsNullOrEmpty(module.LocalPath) && File.Exists(module.LocalPath);
		}
	}
}
