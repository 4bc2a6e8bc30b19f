/*
 * Stores and reads named values under a subkey of the current user's registry hive. Writing
 * creates the subkey when it is missing, and reading returns null when the subkey is absent.
 */
using System;
using Microsoft.Win32;

namespace MelsaTor
{
	public static class RegistryHelper
	{
		public static void WriteValue(string keyName, string valueName, Object value)
		{
			RegistryKey key = Registry.CurrentUser.OpenSubKey(keyName, true);
			if (key == null) {
				key = Registry.CurrentUser.CreateSubKey(keyName);
			}
			using (key) key.SetValue(valueName, value);
		}
		public static Object GetValue(string keyName, string valueName)
		{
			RegistryKey key = Registry.CurrentUser.OpenSubKey(keyName);
			if (key == null)
				return null;
			using (key) return key.GetValue(valueName);
    }
  }
}
