/*
 * Drives a native image-file object through a 64-bit handle: the constructor loads the product
 * libraries and creates the handle, and the finalizer frees it. Every other member passes m_hFile
 * unchanged to the matching native export and returns its result. No call order is checked on the
 * managed side, so any order that Open, SetTargetFilePath, PrepareConvert and ConvertToIIF need is
 * up to the native library.
 */
using System.Runtime.InteropServices;

namespace WelvaLin.TMPEngine
{
	public class CImageFile
	{
		#region Native Methods
		[DllImport("INetTransferEngineEx_64.dll", CharSet = CharSet.Ansi)]
		private static extern ulong ImageFile_New();
		[DllImport("INetTransferEngineEx_64.dll", CharSet = CharSet.Ansi)]
		private static extern bool ImageFile_Free(ulong hFile);
		[DllImport("INetTransferEngineEx_64.dll", CharSet = CharSet.Ansi)]
		private static extern bool ImageFile_Open(ulong hFile, string filePath);
		[DllImport("INetTransferEngineEx_64.dll", CharSet = CharSet.Ansi)]
		private static extern bool ImageFile_Convert(ulong hFile, bool doRecovery);
		[DllImport("INetTransferEngineEx_64.dll", CharSet = CharSet.Ansi)]
		private static extern bool ImageFile_IsOpen(ulong hFile);
		[DllImport("INetTransferEngineEx_64.dll", CharSet = CharSet.Ansi)]
		private static extern void ImageFile_SetTargetFilePath(ulong hFile, string targetFilePath);
		[DllImport("INetTransferEngineEx_64.dll", CharSet = CharSet.Ansi)]
		private static extern void ImageFile_Close(ulong hFile);
		[DllImport("INetTransferEngineEx_64.dll", CharSet = CharSet.Ansi)]
		private static extern double ImageFile_GetProgressPercent(ulong hFile);
		[DllImport("INetTransferEngineEx_64.dll", CharSet = CharSet.Ansi)]
		private static extern void ImageFile_PrepareConvert(ulong hFile);
		[DllImport("INetTransferEngineEx_64.dll", CharSet = CharSet.Ansi)]
		private static extern void ImageFile_RequestStop(ulong hFile);
		#endregion
		
		/// <summary>
		/// Opaque handle returned by ImageFile_New; it is the first argument of every native call
		/// here and stays valid until the finalizer frees it.
		/// </summary>
		internal ulong m_hFile;

		public CImageFile()
		{
			// Runs before ImageFile_New so the product libraries are loaded before the first call
			// into the native library.
			Utility.LoadProductLibraryDlls();
			m_hFile = ImageFile_New();
		}

		~CImageFile()
		{
			// Frees the handle only; Close is not called here, so a file left open is not closed
			// first from managed code.
			ImageFile_Free(m_hFile);
		}

		public bool Open(string filePath)
		{
			return ImageFile_Open(m_hFile, filePath);
		}
		public bool IsOpen()
		{
			return ImageFile_IsOpen(m_hFile);
		}

		public bool ConvertToIIF()
		{
			// Always passes doRecovery as false; no member of this class passes true.
			return ImageFile_Convert(m_hFile, false);
		}

		public void SetTargetFilePath(string targetFilePath)
		{
			ImageFile_SetTargetFilePath(m_hFile, targetFilePath);
		}

		public void Close()
		{
			ImageFile_Close(m_hFile);
		}

		public double ProgressPercent
		{
			// Read from native code on every access and never cached, so repeated reads can follow
			// a running conversion.
			get { return ImageFile_GetProgressPercent(m_hFile); }
		}

		public void PrepareConvert()
		{
			ImageFile_PrepareConvert(m_hFile);
		}

		public void RequestStop()
		{
			// Only forwards the request to the native library; this method does not wait for the
			// work to stop.
			ImageFile_RequestStop(m_hFile);
		}
	}
}
