namespace PritaVan
{
	using System;
	using System.Diagnostics;
	using System.IO;

	/// <summary>Opens form template (.xsn) cabinets and cleans up the temporary files that this leaves</summary>
	public static class FileUtil
	{
		/// <summary>Extracts the cabinet into a new temporary folder, with Debian's cabextract, and returns
		/// the folder's path ending in a separator. When extraction fails the folder is deleted again.</summary>
		public static string UnCabXsn(string cabFilePath)
		{
			string folderPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(folderPath);

			ProcessStartInfo startInfo = new ProcessStartInfo("cabextract", string.Format("-q -d \"{0}\" \"{1}\"", folderPath, cabFilePath));
			startInfo.UseShellExecute = false;
			startInfo.RedirectStandardError = true;
			using (Process cabextract = Process.Start(startInfo))
			{
				string error = cabextract.StandardError.ReadToEnd();
				cabextract.WaitForExit();
				if (cabextract.ExitCode != 0)
				{
					FileUtil.DeleteFolder(folderPath, true);
					throw new IOException(error.Trim());
				}
			}

			return folderPath + Path.DirectorySeparatorChar;
		}

		/// <summary>Deletes the folder; does nothing for a path that is empty or gone</summary>
		public static void DeleteFolder(string folderPath, bool recursive)
		{
			if (!String.IsNullOrEmpty(folderPath) && Directory.Exists(folderPath))
			{
				Directory.Delete(folderPath, recursive);
			}
		}

		/// <summary>Deletes the file; does nothing for a path that is empty or gone</summary>
		public static void DeleteFile(string filePath)
		{
			if (!String.IsNullOrEmpty(filePath) && File.Exists(filePath))
			{
				File.Delete(filePath);
			}
		}
	}
}
