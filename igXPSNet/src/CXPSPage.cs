/*
 * Represents one XPS page as a WPF ContainerVisual whose first child is a FixedPage, together with
 * the XpsDocument that owns it. Flip, Crop, Resize and Rotate append to a single MatrixTransform
 * on the container visual and also change the FixedPage size, so each edit applies on top of the
 * earlier ones. DrawToBuffer renders the page through that transform into a caller-supplied pixel
 * buffer, and Save serialises it to an in-memory XPS package copied into unmanaged memory, which
 * FreeBuffer releases. Once Detach has nulled the fields, most operations do nothing.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Documents;
using System.IO;
using System.Windows.Xps.Packaging;
using System.Windows.Xps;
using System.IO.Packaging;
using System.Windows.Controls;
using System.Windows.Automation.Text;
using System.Windows.Markup;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;
using System.Printing;

namespace igXPSNet
{
	internal class CXPSPage : IXPSPage
	{
		/// <summary>
		/// Holds the page visual; GetPage expects its first child to be the FixedPage, and null
		/// means the page is detached.
		/// </summary>
		internal ContainerVisual m_containerVisual = null;
		/// <summary>
		/// Supplies the metadata read by Save, Clone and the Metadata property; Detach closes it
		/// and unregisters its package.
		/// </summary>
		internal XpsDocument m_DocOwner = null;

		internal CXPSPage()
		{
		}

		/// <summary>
		/// Swaps any missing or non-matrix transform for a new identity MatrixTransform, so every
		/// edit builds on one matrix; returns null when detached, which makes the edit methods
		/// no-ops.
		/// </summary>
		System.Windows.Media.MatrixTransform GetTransform()
		{
			if (m_containerVisual != null)
			{
				if (m_containerVisual.Transform == null || !(m_containerVisual.Transform is System.Windows.Media.MatrixTransform))
				{
					m_containerVisual.Transform = new System.Windows.Media.MatrixTransform();
				}
				return m_containerVisual.Transform as System.Windows.Media.MatrixTransform;
			}

			return null;
		}

		FixedPage GetPage()
		{
			if (m_containerVisual != null)
			{
				return m_containerVisual.Children[0] as FixedPage;
			}

			return null;
		}

		/// <summary>
		/// Closes the document first, then closes and unregisters the package stored under its Uri;
		/// the fields are nulled, so a second call does nothing.
		/// </summary>
		public void Detach()
		{
			if (m_DocOwner != null)
			{
				m_DocOwner.Close();
				System.IO.Packaging.Package package = System.IO.Packaging.PackageStore.GetPackage(m_DocOwner.Uri);
				if (package != null)
				{
					package.Close();
				}
				System.IO.Packaging.PackageStore.RemovePackage(m_DocOwner.Uri);
				m_DocOwner = null;
			}
			if (m_containerVisual != null)
			{
				m_containerVisual.Children.Clear();
				m_containerVisual = null;
			}
		}

		/// <summary>
		/// Reports the FixedPage size, which the edit methods keep updated; 0 when detached or when
		/// the first child is not a FixedPage.
		/// </summary>
		public double GetWidth()
		{
			FixedPage page = GetPage();
			if (page != null)
			{
				return page.Width;
			}
			return 0;
		}

		public double GetHeight()
		{
			FixedPage page = GetPage();
			if (page != null)
			{
				return page.Height;
			}
			return 0;
		}

		/// <summary>
		/// Renders into a winWidth by winHeight bitmap at 96 DPI and copies it into buffer, which
		/// must hold strideWidth bytes per row for winHeight rows.
		/// </summary>
		public void DrawToBuffer(int orient,
			int winWidth, int winHeight,
			int devX, int devY, int devWidth, int devHeight, 
			int imgX, int imgY, int imgWidth, int imgHeight, 
			IntPtr buffer, int inBufferSize, int strideWidth)
		{
			if (m_containerVisual != null)
			{
				ContainerVisual drawVisual = new ContainerVisual();

				try
				{
					// The page visual is parented here only for this render; the finally block
					// removes it so it can be parented again later.
					drawVisual.Children.Add(m_containerVisual);

					TransformGroup tg = new TransformGroup();
					// Positive device offsets are clamped to 0, so only negative offsets shift the
					// drawing.
					if (devX > 0) devX = 0;
					if (devY > 0) devY = 0;

					double width;
					double height;
					// A positive image rectangle is moved to the origin and its size drives the
					// scaling; otherwise the whole page is drawn.
					if (imgWidth > 0 && imgHeight > 0)
					{
						width = imgWidth;
						height = imgHeight;
						tg.Children.Add(new TranslateTransform(-imgX, -imgY));
					}
					else
					{
						width = GetWidth();
						height = GetHeight();
					}

					// Mirrors and rotations pivot on the centre of the drawn area; the four
					// rotated cases set the flag so width and height trade places in the scale
					// factors.
					bool isOrientationSwaped = false;
					RotateTransform rotate = new RotateTransform();
					ScaleTransform scale = new ScaleTransform(1, 1, width / 2, height / 2);
					switch ((enumOrientation)orient)
					{
						case enumOrientation.TopRight:
							scale.ScaleX = -1;
							break;
						case enumOrientation.BottomRight:
							rotate.Angle = 180;
							rotate.CenterX = width / 2;
							rotate.CenterY = height / 2;
							break;
						case enumOrientation.BottomLeft:
							scale.ScaleY = -1;
							break;
						case enumOrientation.LeftTop:
							rotate.Angle = -90;
							rotate.CenterX = width / 2;
							rotate.CenterY = width / 2;
							scale.ScaleY = -1;
							isOrientationSwaped = true;
							break;
						case enumOrientation.RightTop:
							rotate.Angle = 90;
							rotate.CenterX = height / 2;
							rotate.CenterY = height / 2;
							isOrientationSwaped = true;
							break;
						case enumOrientation.RightBottom:
							rotate.Angle = 90;
							rotate.CenterX = height / 2;
							rotate.CenterY = height / 2;
							scale.ScaleY = -1;
							isOrientationSwaped = true;
							break;
						case enumOrientation.LeftBottom:
							rotate.Angle = -90;
							rotate.CenterX = width / 2;
							rotate.CenterY = width / 2;
							isOrientationSwaped = true;
							break;
						case enumOrientation.TopLeft:
						default:
							break;
					}
					double factorX;
					double factorY;
					// With width 100, height 50 and devWidth 100 in a swapped case, factorX is 100
					// / 50 = 2.
					if (isOrientationSwaped)
					{
						factorX = devWidth / height;
						factorY = devHeight / width;
					}
					else
					{
						factorX = devWidth / width;
						factorY = devHeight / height;
					}
					tg.Children.Add(scale);
					tg.Children.Add(rotate);
					// The negative Y scale flips the picture vertically, and adding winHeight in
					// the next translation brings it back into the bitmap, with devY negated to
					// match.
					tg.Children.Add(new ScaleTransform(factorX, -factorY));
					tg.Children.Add(new TranslateTransform(devX, -devY + winHeight));

					drawVisual.Transform = tg;

					RenderTargetBitmap renderTargetBitmap = new RenderTargetBitmap(winWidth, winHeight,
						96.0, 96.0, PixelFormats.Default);

					// Painting a white canvas first makes uncovered areas white instead of
					// transparent.
					Canvas can = new Canvas();
					can.Width = winWidth;
					can.Height = winHeight;
					can.Background = System.Windows.Media.Brushes.White;
					can.Measure(new Size(winWidth, winHeight));
					can.Arrange(new Rect(0, 0, winWidth, winHeight));
					renderTargetBitmap.Render(can);

					renderTargetBitmap.Render(drawVisual);

					System.Windows.Int32Rect rect = new System.Windows.Int32Rect(0, 0, winWidth, winHeight);
					renderTargetBitmap.CopyPixels(rect, buffer, inBufferSize, strideWidth);
				}
				catch (System.Exception ex)
				{
					throw ex;
				}
				finally
				{
					drawVisual.Children.Clear();
				}
			}
		}

		/// <summary>
		/// Writes the page into a fresh XPS package in a MemoryStream, copies the owner metadata,
		/// then copies the bytes into memory from AllocHGlobal; the caller frees it with
		/// FreeBuffer. When detached, buffer and bufferSize are left as they were.
		/// </summary>
		public void Save(ref IntPtr buffer, ref int bufferSize)
		{
			if (m_containerVisual != null)
			{
				// The URI is fixed, so the finally block must unregister it or the next Save could
				// not register it again.
				System.Uri packUri = new Uri("pack://tempSave.xps");
				try
				{
					using (MemoryStream ms = new MemoryStream(0))
					{
						using (Package package = Package.Open(ms, FileMode.CreateNew, System.IO.FileAccess.ReadWrite))
						{
							PackageStore.AddPackage(packUri, package);

							XpsDocument xpsDocument = new XpsDocument(package, CompressionOption.Maximum, packUri.ToString());
							XpsDocumentWriter xpsWriter = XpsDocument.CreateXpsDocumentWriter(xpsDocument);

							PrintTicket ticket = new PrintTicket();
							ticket.PageMediaSize = new PageMediaSize(GetWidth(), GetHeight());
							xpsWriter.Write(m_containerVisual, ticket);
							IXPSMetadata metadata = CXPSDocument.GetMetadata(m_DocOwner);
							CXPSDocument.SetMetadata(xpsDocument, metadata);
							// The document and package are closed before the stream is read so
							// that all parts are written.
							xpsDocument.Close();
							package.Close();
						}
						buffer = Marshal.AllocHGlobal((int)ms.Length);
						bufferSize = (int)ms.Length;
						// GetBuffer can be longer than the data, so only ms.Length bytes are
						// copied.
						Marshal.Copy(ms.GetBuffer(), 0, buffer, (int)ms.Length);
					}
				}
				catch (System.Exception ex)
				{
					throw ex;
				}
				finally
				{
					PackageStore.RemovePackage(packUri);
				}
			}
		}

		/// <summary>
		/// A nonzero flag mirrors that axis around the page centre, e.g. width 100 flipped
		/// horizontally maps x=10 to 90.
		/// </summary>
		public void Flip(int flipHorizontal, int flipVertical)
		{
			System.Windows.Media.MatrixTransform transform = GetTransform();
			if (transform != null)
			{
				try
				{
					ScaleTransform st = new ScaleTransform(
						flipHorizontal == 0 ? 1 : -1,
						flipVertical == 0 ? 1 : -1);
					st.CenterX = GetWidth() / 2;
					st.CenterY = GetHeight() / 2;
					System.Windows.Media.Matrix m = transform.Matrix;
					m.Append(st.Value);
					transform.Matrix = m;
				}
				catch (System.Exception ex)
				{
					throw ex;
				}
			}
		}

		/// <summary>
		/// Coordinates are inclusive: left 10 and right 109 give width 100; the translation then
		/// moves (left, top) to the origin.
		/// </summary>
		public void Crop(int left, int top, int right, int bottom)
		{
			System.Windows.Media.MatrixTransform transform = GetTransform();
			if (transform != null)
			{
				try
				{
					FixedPage page = GetPage();
					if (page != null)
					{
						page.Width = (right - left) + 1;
						page.Height = (bottom - top) + 1;
					}
					System.Windows.Media.Matrix m = transform.Matrix;
					TranslateTransform tt = new TranslateTransform(
						-left,
						-top);
					m.Append(tt.Value);
					transform.Matrix = m;
				}
				catch (System.Exception ex)
				{
					throw ex;
				}
			}
		}

		public void Resize(int width, int height)
		{
			System.Windows.Media.MatrixTransform transform = GetTransform();
			if (transform != null)
			{
				try
				{
					// Factors use the size before it is overwritten, e.g. width 100 resized to 200
					// gives 2; a zero current size makes the factor infinite.
					double factorX = width / GetWidth();
					double factorY = height / GetHeight();

					FixedPage page = GetPage();
					if (page != null)
					{
						page.Width = width;
						page.Height = height;
					}

					System.Windows.Media.Matrix m = transform.Matrix;
					ScaleTransform st = new ScaleTransform(factorX, factorY);
					m.Append(st.Value);
					transform.Matrix = m;
				}
				catch (System.Exception ex)
				{
					throw ex;
				}
			}
		}



		/// <summary>
		/// The angle is in degrees and the rotation pivots on the page centre. A nonzero expand
		/// resizes the page to the rotated bounding box and shifts it to the origin.
		/// </summary>
		public void Rotate(double angle, int expand)
		{
			//angle <0 anticlockwise
			//angle>0 clockwise

			System.Windows.Media.MatrixTransform transform = GetTransform();
			if (transform != null)
			{
				// Matrix is a value type, so this copy is stored back only at the end and a
				// failure leaves the transform unchanged.
				System.Windows.Media.Matrix m = transform.Matrix;
				try
				{
					double width = GetWidth();
					double height = GetHeight();

					RotateTransform rt = new RotateTransform(angle, width / 2, height / 2);
					m.Append(rt.Value);
					if (expand != 0)
					{
						// For a 100x50 page turned 90 degrees, the corners span x 25..75 and y
						// -25..75, so the page becomes 50x100 and is shifted by (-25, 25).
						Point[] p = new Point[4];
						p[0] = rt.Transform(new Point(0, 0));
						p[1] = rt.Transform(new Point(0, height));
						p[2] = rt.Transform(new Point(width, height));
						p[3] = rt.Transform(new Point(width, 0));

						double x_min = double.MaxValue, x_max = double.MinValue, y_min = double.MaxValue, y_max = double.MinValue;
						for (int i = 0; i < p.Length; i++)
						{
							if (x_min > p[i].X) x_min = p[i].X;
							if (x_max < p[i].X) x_max = p[i].X;
							if (y_min > p[i].Y) y_min = p[i].Y;
							if (y_max < p[i].Y) y_max = p[i].Y;
						}
						FixedPage page = GetPage();
						if (page != null)
						{
							page.Width = x_max - x_min;
							page.Height = y_max - y_min;
						}
						m.Translate(-x_min, -y_min);
					}

					transform.Matrix = m;
				}
				catch (System.Exception ex)
				{
					throw ex;
				}
			}
		}

		/// <summary>
		/// Builds a new page from this page's visual with a print ticket sized to the current page;
		/// returns null when detached and detaches a partly built clone on failure.
		/// </summary>
		public IXPSPage Clone()
		{
			CXPSPage cloneItem = null;
			if (m_containerVisual != null)
			{
				try
				{
					PrintTicket ticket = new PrintTicket();
					ticket.PageMediaSize = new PageMediaSize(GetWidth(), GetHeight());
					cloneItem = new CXPSPage();
					CXPSDocument.InitPage(m_containerVisual, CXPSDocument.GetMetadata(m_DocOwner), cloneItem, ticket);
				}
				catch (System.Exception ex)
				{
					if (cloneItem != null)
					{
						cloneItem.Detach();
						cloneItem = null;
					}
					throw ex;
				}
			}
			return cloneItem;
		}

		public IXPSMetadata Metadata
		{
			get
			{
				return CXPSDocument.GetMetadata(m_DocOwner);
			}
			set
			{
				// A null value is ignored, leaving the metadata unchanged.
				if (value != null)
				{
					CXPSDocument.SetMetadata(m_DocOwner, value);
				}
			}
		}

        public void AddWatermark()
        {
            // Passes the page's FixedPage to CXPSDocument.AddWatermark.
            CXPSDocument.AddWatermark(m_containerVisual.Children[0] as FixedPage);
        }

		/// <summary>
		/// Only pointers from Save, which come from AllocHGlobal, belong here.
		/// </summary>
		public void FreeBuffer(IntPtr lpBuffer) {
			Marshal.FreeHGlobal(lpBuffer);
		}
	}
}
