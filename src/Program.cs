/*
 * Registers or unregisters one Sidebar gadget in the Settings.ini of both the current user profile
 * and the Default profile, then restarts the Sidebar. Main builds both ini paths and the native
 * Program Files path into shared static fields before dispatching on "add" or "del". In the ini,
 * Root holds slot keys Section0 to Section19 whose values are section numbers, and each "Section
 * N" holds one gadget's settings.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace SideBarIniProcessor
{
    class Program
    {
		[DllImport("kernel32")]
		static extern long
		WritePrivateProfileString(string section, string key, string val, string filePath);

		[DllImport("kernel32")]
		static extern int
		GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

		/// <summary>
		/// Bounds the Root slot keys scanned to Section0 through Section19.
		/// </summary>
		private const int CNT = 20;

		public static string DEFAULTINI = "",
		CURRENTINI = "",
		PROGFILES = "";
		
		static void Main(string[] args)
		{
			CURRENTINI = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
			// The Default profile is taken as a sibling of the user profile, e.g. C:\Users\name
			// becomes C:\Users\Default\...
			DEFAULTINI = CURRENTINI.Substring(0, CURRENTINI.LastIndexOf("\\")) + "\\Default\\AppData\\Local\\Microsoft\\Windows Sidebar\\";
			if (!Directory.Exists(DEFAULTINI))
				Directory.CreateDirectory(DEFAULTINI);
			CURRENTINI += "\\AppData\\Local\\Microsoft\\Windows Sidebar\\";
			if (!Directory.Exists(CURRENTINI))
				Directory.CreateDirectory(CURRENTINI);
			CURRENTINI += "Settings.ini";
			DEFAULTINI += "Settings.ini";
		
			PROGFILES = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
			// A 32-bit process on 64-bit Windows gets the (x86) folder here, so ProgramW6432
			// supplies the native folder that holds sidebar.exe.
			if (PROGFILES.EndsWith("(x86)"))
			{
				PROGFILES = Environment.GetEnvironmentVariable("ProgramW6432");
			}
			
			Console.WriteLine(CURRENTINI + "\n" + DEFAULTINI);
			
			if (args.Length > 0)
			{
				switch (args[0])
				{
					case "add":
					{
						add(DEFAULTINI);
						add(CURRENTINI);
						restartSidebar();
					}
					break;
					
					case "del":
					{
						del(DEFAULTINI);
						del(CURRENTINI);
						restartSidebar();
					}
					break;
				}
			}
		}
		
		private static void restartSidebar()
		{
			Process[] processes = Process.GetProcesses();
			for (int i = 0; i < processes.Length; i++)
			{
				Process process = processes[i];
				// Every process whose name starts with "sidebar" is killed so the new instance
				// rereads Settings.ini.
				if (process.ProcessName.StartsWith("sidebar"))
				{
					process.Kill();
				}
			}
			
			Process.Start(PROGFILES + "\\Windows Sidebar\\sidebar.exe");
		}
		
		private static void add(string ini)
		{
			// Removing any earlier registration first keeps repeated adds from leaving duplicate
			// entries.
			del(ini);
			
			string val;
			int findSec = 0, idx;
			
			// The new entry goes into the first empty Root slot.
			for (idx = 0; idx < CNT; idx++)
			{
				val = IniReadValue(ini, "Root", "Section" + idx);
				if (string.IsNullOrEmpty(val))
				{
					findSec = idx;
					break;
				}
			}
			
			Console.WriteLine("Key:{0}", findSec);
			
			int sec = 0;
			// The new section number is one above the largest existing one, e.g. Root values 1 and
			// 3 give 4; with no numeric values sec stays 0 and becomes 1.
			for (idx = 0; idx < CNT; idx++)
			{
				val = IniReadValue(ini, "Root", "Section" + idx);
				int intVal = getInt(val);
				if(intVal > sec)
					sec = intVal;
			}
			
			Console.WriteLine("Sec:{0}", ++sec);
			
			WritePrivateProfileString("Root", "Section" + findSec, sec.ToString(), ini);
			// The gadget path is stored with backslashes as %5C and spaces as %20.
			WritePrivateProfileString("Section " + sec, "PrivateSetting_GadgetName", (PROGFILES + @"\Windows Sidebar\Gadgets\myBitCast.Gadget").Replace(@"\", "%5C").Replace(" ", "%20"), ini);
			WritePrivateProfileString("Hashes", PROGFILES + @"\Windows Sidebar\Gadgets\myBitCast.Gadget", @"%7B82A69BC3-5BF1-3C10-86B1-29DCE59D112A%7D", ini);
		}
		
		private static void del(string ini)
		{
			string val = IniReadValue(ini, "Hashes", PROGFILES + @"\Windows Sidebar\Gadgets\myBitCast.Gadget");
			if (!string.IsNullOrEmpty(val))
			{
				// A null value deletes the key.
				WritePrivateProfileString("Hashes", PROGFILES + @"\Windows Sidebar\Gadgets\myBitCast.Gadget", null, ini);
			}
			
			// Section numbers are not bounded by CNT, so every Int16-range number is probed.
			for (int idxSec = 0; idxSec <= Int16.MaxValue; idxSec++)
			{
				val = IniReadValue(ini, "Section " + idxSec, "PrivateSetting_GadgetName");
				if (!string.IsNullOrEmpty(val))
				{
					if (val.EndsWith("myBitCast.Gadget"))
					{
						// A null key deletes the whole section; Root slots pointing to it are then
						// cleared.
						WritePrivateProfileString("Section " + idxSec, null, null, ini);
				
						for (int idxRoot = 0; idxRoot < CNT; idxRoot++)
						{
							val = IniReadValue(ini, "Root", "Section" + idxRoot);
							if (!string.IsNullOrEmpty(val))
							{
								if (val == idxSec.ToString())
								{
									WritePrivateProfileString("Root", "Section" + idxRoot, null, ini);
								}
							}
						}
					}
				}
			}
		}
		
		private static string IniReadValue(string inipath, string Section, string Key)
		{
			StringBuilder temp = new StringBuilder(500);
			// A missing section or key yields the empty default, which callers treat as absent.
			int i = GetPrivateProfileString(Section, Key, "", temp, 500, inipath);
			return temp.ToString();
		}
		
		static int getInt(string val)
		{
			try
			{
				// Non-numeric or out-of-range values return -1, so they never raise the maximum.
				return Int16.Parse(val);
			}
			catch
			{
				return -1;
			}
		}
    }
}
