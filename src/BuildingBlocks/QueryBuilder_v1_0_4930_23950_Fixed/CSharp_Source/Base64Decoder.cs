namespace PritaVan
{
	using System;
	using System.IO;
	using System.Text;

	/// <summary>Decodes an InfoPath file attachment: base64 of a header of six little-endian uint32
	/// (signature, header size, version, reserved, file size, file name length including its NUL),
	/// the file name in UTF-16LE with its NUL, then the file's bytes</summary>
	public class Base64Decoder
	{
		private byte[] attachment;

		/// <summary>Takes the attachment as the form holds it</summary>
		public Base64Decoder(string base64)
		{
			this.attachment = Convert.FromBase64String(base64);
		}

		/// <summary>Writes the attached file into the folder under its own name and returns its full path</summary>
		public string SaveAttachment(string folderPath)
		{
			using (BinaryReader reader = new BinaryReader(new MemoryStream(this.attachment)))
			{
				// The first four fields are read past and never compared, so any signature, header
				// size or version is accepted.
				reader.ReadBytes(16);	// signature, header size, version, reserved
				int fileSize = (int)reader.ReadUInt32();
				int fileNameLength = (int)reader.ReadUInt32();
				// The length counts UTF-16 characters including the NUL, so it is doubled for
				// bytes: "a.xsn" is stored as 6 and read as 12 bytes.
				string fileName = Encoding.Unicode.GetString(reader.ReadBytes(fileNameLength * 2)).TrimEnd('\0');

				// Only the last part of the stored name is kept, so a name that carries a folder
				// still lands in folderPath.
				string filePath = Path.GetFullPath(Path.Combine(folderPath, Path.GetFileName(fileName)));
				File.WriteAllBytes(filePath, reader.ReadBytes(fileSize));
				return filePath;
			}
		}
	}
}
