/*
 * Declares the interfaces through which callers work with XPS documents, pages and their metadata,
 * each tagged with a GUID from XPSGUIDs. Data crosses as an IntPtr plus a byte count, and Save and
 * the document's save-style methods hand results back through ref buffer and size arguments.
 */
using System;
using System.Runtime.InteropServices;

namespace igXPSNet
{
	[Guid(XPSGUIDs.IXPSDocumentGUID)]
	public interface IXPSDocument
	{
		void LoadDocumentFromBuffer(IntPtr buffer, int bufferSize);

		int GetPageCount();

		IXPSPage GetFixedPage(int pageNum);

		void Detach();

		bool IsEmpty();

		IXPSMetadata Metadata { get; set; }

		void InsertPage(IXPSPage page, int pageNum);

		/// <summary>
		/// The ref arguments receive a newly filled buffer and its length.
		/// </summary>
		void InsertPageAndSave(IXPSPage page, int pageNum,
			ref IntPtr buffer, ref int bufferSize);

		void SwapPagesAndSave(int pageNum1, int pageNum2,
			ref IntPtr buffer, ref int bufferSize);

		void DeletePagesAndSave(int startPage, int endPage,
			ref IntPtr buffer, ref int bufferSize);

		void GetPageInfo(int page, ref double width, ref double height);

		void FreeBuffer(IntPtr lpBuffer);

		void GetVersion(ref int major, ref int minor, ref int update);

	}

	[Guid(XPSGUIDs.IXPSMetadataGUID)]
	public interface IXPSMetadata
	{
		string Category { get; set; }

		string ContentStatus { get; set; }

		string ContentType { get; set; }

		string Created { get; set; }

		string Creator { get; set; }

		string Description { get; set; }

		string Identifier { get; set; }

		string Keywords { get; set; }

		string Language { get; set; }

		string LastModifiedBy { get; set; }

		string LastPrinted { get; set; }

		string Modified { get; set; }

		string Revision { get; set; }

		string Subject { get; set; }

		string Title { get; set; }

		string Version { get; set; }
	}

	[Guid(XPSGUIDs.IXPSPageGUID)]
	public interface IXPSPage
	{
		void Detach();

		/// <summary>
		/// In CXPSPage the buffer is allocated with AllocHGlobal and must be released through
		/// FreeBuffer.
		/// </summary>
		void Save(ref IntPtr buffer, ref int bufferSize);

		double GetWidth();

		double GetHeight();

		/// <summary>
		/// orient takes an enumOrientation value; positive devX and devY are treated as 0, and a
		/// zero image size means the whole page.
		/// </summary>
		void DrawToBuffer(int orient, int winWidth, int winHeight,
			int devX, int devY, int devWidth, int devHeight,
			int imgX, int imgY, int imgWidth, int imgHeight,
			IntPtr buffer, int inBufferSize, int strideWidth);

		/// <summary>
		/// Any nonzero flag mirrors that axis.
		/// </summary>
		void Flip(int bX, int bY);

		void Crop(int left, int top, int right, int bottom);

		void Resize(int width, int height);

		/// <summary>
		/// Nonzero expand grows the page to fit the rotated content.
		/// </summary>
		void Rotate(double angle, int expand);

		IXPSPage Clone();

		IXPSMetadata Metadata { get; set; }

        void AddWatermark();

		void FreeBuffer(IntPtr lpBuffer);
	}

	/// <summary>
	/// DrawToBuffer casts its orient argument to this type; TopLeft and unlisted values leave the
	/// page unturned.
	/// </summary>
	enum enumOrientation
	{
		TopLeft = 1,
		TopRight,
		BottomRight,
		BottomLeft,
		LeftTop,
		RightTop,
		RightBottom,
		LeftBottom,
	}
}
