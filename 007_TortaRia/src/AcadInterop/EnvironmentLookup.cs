/*
 * Reads a named environment setting through the native acedGetEnv export of accore.dll, and
 * returns null for an empty name, an unexpected return code or any exception.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace AcadInterop
{
internal static class EnvironmentLookup
{
	[DllImport("accore.dll", EntryPoint = "acedGetEnv", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
	private static extern int AcedGetEnv(string name, StringBuilder value, UIntPtr size);

	public static string GetVariable(string name)
	{
		if (string.IsNullOrEmpty(name))
		{
			return null;
		}
		try
		{
			StringBuilder stringBuilder = new StringBuilder(1024);
			// The buffer's text is used only when the call returns 5100.
			if (AcedGetEnv(name, stringBuilder, new UIntPtr((uint)stringBuilder.Capacity)) == 5100)
			{
				return stringBuilder.ToString();
			}
		}
		catch
		{
		}
		return null;
	}
}
}
