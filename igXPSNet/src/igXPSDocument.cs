/*
 * Loads an XPS package from an unmanaged buffer into memory and registers it in PackageStore under
 * a new numbered URI, then serves page counts, page copies and core properties from it. Insert,
 * swap and delete each rebuild a whole new package, writing every page visual in order through one
 * VisualsToXpsDocument batch. InsertPage then replaces the held document with the new one. The
 * *AndSave methods instead copy the new bytes into an HGlobal block, which the caller must release
 * with FreeBuffer. All instances share the static counter under lockObject. Each instance keeps
 * m_xpsDocument and a cached m_DocSequence, which GetDocSequence must refresh after every swap of
 * document.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Printing;
using System.Windows;
using System.Windows.Media;
using System.Windows.Documents;
using System.Windows.Xps.Packaging;
using System.Windows.Xps;
using System.Windows.Controls;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Reflection;

namespace igXPSNet
{
    /// <summary>
    /// GUID strings used by the Guid attributes below. The attribute value is the class or
    /// interface identity seen through interop, so these must stay fixed.
    /// </summary>
    internal class XPSGUIDs
    {
        public const string AssemblyGUID = "42D9DD47-7ADF-4559-8D23-D50DF39CC5FB";
        public const string IXPSPageGUID = "E5B17B2C-0FF6-4D9E-A42F-F8253ECAF230";
        public const string IXPSDocumentGUID = "219C3F58-5633-4D91-95BF-8046C76ECCC2";
        public const string IXPSMetadataGUID = "F38F562F-84B3-44F8-BABE-B293AA670023";
        public const string CXPSMetadataGUID = "77976A92-6D85-4ED8-89EE-E54AE2DAC1D8";
        public const string CXPSDocumentGUID = "0060B354-0657-47C3-889B-52A39DD2384D";
    }

    /// <summary>
    /// Holds core properties as plain strings, with the three dates held as text. GetMetadata fills
    /// it from a package, and SetMetadata writes it back, parsing the dates.
    /// </summary>
    [Guid(XPSGUIDs.CXPSMetadataGUID)]
    public class CXPSMetadata : IXPSMetadata
    {
        public string Category { get { return m_Category; } set { m_Category = value; } }
        public string ContentStatus { get { return m_ContentStatus; } set { m_ContentStatus = value; } }
        public string ContentType { get { return m_ContentType; } set { m_ContentType = value; } }
        public string Created { get { return m_Created; } set { m_Created = value; } }
        public string Creator { get { return m_Creator; } set { m_Creator = value; } }
        public string Description { get { return m_Description; } set { m_Description = value; } }
        public string Identifier { get { return m_Identifier; } set { m_Identifier = value; } }
        public string Keywords { get { return m_Keywords; } set { m_Keywords = value; } }
        public string Language { get { return m_Language; } set { m_Language = value; } }
        public string LastModifiedBy { get { return m_LastModifiedBy; } set { m_LastModifiedBy = value; } }
        public string LastPrinted { get { return m_LastPrinted; } set { m_LastPrinted = value; } }
        public string Modified { get { return m_Modified; } set { m_Modified = value; } }
        public string Revision { get { return m_Revision; } set { m_Revision = value; } }
        public string Subject { get { return m_Subject; } set { m_Subject = value; } }
        public string Title { get { return m_Title; } set { m_Title = value; } }
        public string Version { get { return m_Version; } set { m_Version = value; } }

        private string m_Category;
        private string m_ContentStatus;
        private string m_ContentType;
        private string m_Created;
        private string m_Creator;
        private string m_Description;
        private string m_Identifier;
        private string m_Keywords;
        private string m_Language;
        private string m_LastModifiedBy;
        private string m_LastPrinted;
        private string m_Modified;
        private string m_Revision;
        private string m_Subject;
        private string m_Title;
        private string m_Version;
    }




    /// <summary>
    /// Wraps one in-memory XPS document at a time. m_xpsDocument being null marks the empty state.
    /// </summary>
    [Guid(XPSGUIDs.CXPSDocumentGUID)]
    public class CXPSDocument : IXPSDocument
    {
        /// <summary>
        /// Shared by every instance. Each registration takes the next value inside lockObject, so
        /// no two packages get the same URI, which PackageStore needs in order to add them.
        /// </summary>
        static int docNumber = 0;
        static object lockObject = new object();

        private XpsDocument m_xpsDocument;
        /// <summary>
        /// Cached lazily by GetDocSequence, which fetches only while this is null. Anything that
        /// replaces m_xpsDocument must clear it first, as Detach does, or stale pages are served.
        /// </summary>
        private FixedDocumentSequence m_DocSequence;

        #region Methods
        /// <summary>
        /// Turns any visual into a one-page XPS document of its own: writes srcPage with
        /// printTicket into a fresh, registered in-memory package and reads page 0 back. That
        /// FixedPage goes into dstPage.m_containerVisual, which InsertPageInternal later writes as
        /// the inserted page. dstPage is detached first and again on failure, and the exception is
        /// rethrown.
        /// </summary>
        internal static void InitPage(Visual srcPage,
                       IXPSMetadata metadata,
                       CXPSPage dstPage,
                       PrintTicket printTicket)
        {
            System.Uri packLocation;
            lock (lockObject)
            {
                // With docNumber at 7 the URI ends in packLocation7 and the counter becomes 8. The
                // read and the increment share the lock, so two threads never get the same number.
                packLocation = new System.Uri("sdk://packLocation" + docNumber.ToString(), System.UriKind.Absolute);
                docNumber++;
            }
            try
            {
                // The stream starts empty and growable, which FileMode.CreateNew on a read-write
                // package needs.
                MemoryStream packStream = new MemoryStream();
                System.IO.Packaging.Package docPackage = System.IO.Packaging.Package.Open(packStream,
                                                                                           FileMode.CreateNew,
                                                                                           FileAccess.ReadWrite);
                dstPage.Detach();
                // Registration comes before the XpsDocument constructor, which gets the same URI
                // string so that the pack URIs of its parts resolve through PackageStore.
                PackageStore.AddPackage(packLocation, docPackage);
                dstPage.m_DocOwner = new XpsDocument(docPackage, CompressionOption.Maximum, packLocation.ToString());

                XpsDocumentWriter docWriter = XpsDocument.CreateXpsDocumentWriter(dstPage.m_DocOwner);
                // printTicket may be null, as GetFixedPage passes it. The written document then
                // holds exactly one page, srcPage.
                docWriter.Write(srcPage, printTicket);
                FixedDocumentSequence docSequence = dstPage.m_DocOwner.GetFixedDocumentSequence();         
                // If no sequence comes back, dstPage stays detached, with no metadata and no
                // container set, and no exception is raised.
                if (docSequence != null)
                {
                    // UpdateLayout runs measure and arrange, so ActualWidth and ActualHeight of
                    // its children hold real values for later use.
                    DocumentPage newpage = docSequence.DocumentPaginator.GetPage(0);
                    ((FixedPage)newpage.Visual).UpdateLayout();
                    dstPage.Metadata = metadata;
                    dstPage.m_containerVisual = new ContainerVisual();
                    dstPage.m_containerVisual.Children.Add(newpage.Visual as FixedPage);
                }
            }
            catch (Exception e)
            {
                dstPage.Detach();
                throw e;
            }
        }

        /// <summary>
        /// Walks the element tree depth first, descending into every Canvas. Each Glyphs or Path
        /// counts once against rand, and a picked one is replaced at the same index by a 10-point
        /// black Arial TextBlock showing rand's text. The same rand is passed down, so the spacing
        /// runs across all candidates of the page in tree order, not per canvas.
        /// </summary>
        static void AddWatermarkText(Object parent, UIElementCollection collection, frequency_heuristic rand)
        {
            for (int i = 0; i < collection.Count; i++)
            {
                UIElement elem = collection[i];
                if (elem is Canvas)
                {
                    Canvas canvas = elem as Canvas;
                    AddWatermarkText(elem, canvas.Children, rand);
                }
                else if (elem is Glyphs || elem is System.Windows.Shapes.Path)
                {
                    // The first candidate on a page is always picked, because rand's counters
                    // start equal. advance is called at once so the next pick lands 15 to 24
                    // candidates later.
                    if (rand.MustBeReplaced() == true)
                    {
                        rand.advance();
                        TextBlock textBlock = new TextBlock();
                        textBlock.Text = rand.GetEvaluationText();
                        textBlock.FontFamily = new System.Windows.Media.FontFamily("Arial");

                        Double length;
                        Double top;
                        if (elem is Glyphs)
                        {
                            //get the appropiate properties for the appropiate data type
                            Glyphs glyphs = elem as Glyphs;
                            // These reflect the last layout pass and stay 0 for an element never
                            // laid out.
                            textBlock.Width = glyphs.ActualWidth;
                            textBlock.Height = glyphs.ActualHeight;

                            // Despite its name, length is the left edge passed to SetLeft below.
                            length = glyphs.OriginX;
                           
                            // The origin of the Glyphs isn't the left-hand corner. In order to correctly position the watermark,
                            // the rendering in em size should be subtracted from the original location.
                            top = glyphs.OriginY - glyphs.FontRenderingEmSize;
                        }
                        else
                        {
                            // Width and Height stay unset for a path, so the TextBlock sizes to
                            // its own text. Geometry bounds leave out stroke thickness.
                            System.Windows.Shapes.Path path = elem as System.Windows.Shapes.Path;
                            Rect bounds = path.Data.Bounds;
                            length = bounds.Left;

                            // The origin of the Path isn't the left-hand corner. In order to correctly position the watermark,
                            // the top left-hand corridant of the path must be extracted.
                            top = path.Data.Bounds.Top;
                        }

                        textBlock.FontSize = 10;
                        textBlock.Foreground = System.Windows.Media.Brushes.Black;

                        // The attached Left and Top go to the parent's panel type. Under any other
                        // parent the TextBlock gets no position.
                        if (parent is Canvas)
                        {
                            Canvas.SetLeft(textBlock, length);
                            Canvas.SetTop(textBlock, top);
                        }
                        else if (parent is FixedPage)
                        {
                            FixedPage.SetLeft(textBlock, length);
                            FixedPage.SetTop(textBlock, top);
                        }

                        //replace the element with the TextBlock
                        collection.RemoveAt(i);
                        // The count is unchanged, so index i+1 is still the next original sibling.
                        // The TextBlock is neither Canvas, Glyphs nor Path, so it is never counted
                        // again.
                        collection.Insert(i, textBlock);
                    }
                }
            }

        }

        /// <summary>
        /// Lays a full-page canvas over the page holding the resource image. The image is scaled to
        /// fit inside the page with its aspect ratio kept and is centred. It is added as the last
        /// child, so it draws above the existing content.
        /// </summary>
        static void AddWatermarkImage(FixedPage page)
        {
            Canvas canvas = new Canvas();
            canvas.Width = page.Width;
            canvas.Height = page.Height;
            FixedPage.SetLeft(canvas, 0);
            FixedPage.SetTop(canvas, 0);

            System.Windows.Shapes.Rectangle imageRectangle = new System.Windows.Shapes.Rectangle();
            Bitmap eval_image = Properties.Resources.eval_rgb24;
            // Example: a 816 by 1056 page with a 400 by 300 image gives w_factor 2.04, h_factor
            // 3.52 and aspect_ratio 0.75.
            double w_factor = page.Width / eval_image.Width;
            double h_factor = page.Height / eval_image.Height;
            double aspect_ratio = (double)eval_image.Height / eval_image.Width;

            // The smaller factor limits the fit. In the example, height wins the else branch:
            // width 816 and height 816 × 0.75 = 612.
            if (w_factor > h_factor)
            {
                imageRectangle.Height = page.Height;
                imageRectangle.Width = page.Height / aspect_ratio;
            }
            else 
            {
                imageRectangle.Width = page.Width;
                imageRectangle.Height = page.Width * aspect_ratio;
            }
            // Centres the image on the page. In the example, left is 0 and top is (1056 − 612) / 2
            // = 222.
            Canvas.SetLeft(imageRectangle, (page.Width - imageRectangle.Width) / 2);
            Canvas.SetTop(imageRectangle, (page.Height - imageRectangle.Height) / 2);

            ImageBrush brush = new ImageBrush();
            brush.ImageSource = Imaging.CreateBitmapSourceFromHBitmap(
                                eval_image.GetHbitmap(),
                                System.IntPtr.Zero,
                                Int32Rect.Empty,
                                BitmapSizeOptions.FromEmptyOptions());

            // The BitmapSource was built from the separate GDI handle GetHbitmap returned, so the
            // Bitmap object itself can go.
            eval_image.Dispose();
            imageRectangle.Fill = brush;
            canvas.Children.Add(imageRectangle);
            page.Children.Add(canvas);
        }

        /// <summary>
        /// Fills m_DocSequence only when it is null, then lays out page 0, if there is one, so its
        /// sizes are valid. The using block disposes that DocumentPage. Call it right after
        /// assigning m_xpsDocument.
        /// </summary>
        internal void GetDocSequence()
        {
            if (m_DocSequence == null)
            {
                m_DocSequence = m_xpsDocument.GetFixedDocumentSequence();
                if (m_DocSequence != null && m_DocSequence.DocumentPaginator != null)
                {
                    int num = m_DocSequence.DocumentPaginator.PageCount;
                    if (num > 0)
                    {
                        DocumentPage iPage = m_DocSequence.DocumentPaginator.GetPage(0);
                        using (iPage)
                        {
                            ((FixedPage)iPage.Visual).UpdateLayout();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A new frequency_heuristic per page makes each page's first candidate get replaced, with
        /// the spacing restarting. The final UpdateLayout measures the added TextBlocks and
        /// overlay.
        /// </summary>
        internal static void AddWatermark(FixedPage page)
        {
            frequency_heuristic rand = new frequency_heuristic();
            AddWatermarkText(page, page.Children, rand);
            AddWatermarkImage(page);
            page.UpdateLayout();
        }

        /// <summary>
        /// Takes a fresh snapshot each call. Changing the returned object has no effect until it is
        /// passed to SetMetadata.
        /// </summary>
        public static IXPSMetadata GetMetadata(XpsDocument xpsDocument)
        {
            CXPSMetadata metadata = new CXPSMetadata();
            System.IO.Packaging.PackageProperties docProperties = xpsDocument.CoreDocumentProperties;
            metadata.Category = docProperties.Category;
            metadata.ContentStatus = docProperties.ContentStatus;
            metadata.ContentType = docProperties.ContentType;
            // The explicit null check keeps a missing date as null. ToString on an empty nullable
            // would give an empty string. Present dates use the current culture's format, which
            // SetDateTimeProperty parses back the same way.
            metadata.Created = docProperties.Created == null ? null : docProperties.Created.ToString();
            metadata.Creator = docProperties.Creator;
            metadata.Description = docProperties.Description;
            metadata.Identifier = docProperties.Identifier;
            metadata.Keywords = docProperties.Keywords;
            metadata.Language = docProperties.Language;
            metadata.LastModifiedBy = docProperties.LastModifiedBy;
            metadata.LastPrinted = docProperties.LastPrinted == null ? null : docProperties.LastPrinted.ToString();
            metadata.Modified = docProperties.Modified == null ? null : docProperties.Modified.ToString();
            metadata.Revision = docProperties.Revision;
            metadata.Subject = docProperties.Subject;
            metadata.Title = docProperties.Title;
            metadata.Version = docProperties.Version;
            return metadata;
        }

        /// <summary>
        /// Maps both null and an empty string to null and returns any other string unchanged.
        /// </summary>
        private static string SetStringProperty(string stringMetadata)
        {
            if (stringMetadata == null || stringMetadata.Length == 0)
            {
                return null;
            }
            else
            {
                return stringMetadata;
            }
        }

        /// <summary>
        /// Returns null for null, empty or unparsable text and for DateTime.MinValue. Otherwise it
        /// returns the date parsed with the current culture. Example: "not a date" gives null.
        /// </summary>
        private static DateTime? SetDateTimeProperty(string stringMetadata)
        {
            DateTime? metadata = null;
            if (stringMetadata != null && stringMetadata.Length != 0)
            {
                DateTime buffer;
                if (DateTime.TryParse(stringMetadata, out buffer))
                {
                    if (buffer != DateTime.MinValue)
                        metadata = buffer;
                }
            }
            return metadata;


        }

        /// <summary>
        /// Strings are copied as given, so an empty string stays empty. Each date goes through
        /// SetDateTimeProperty, so text that fails to parse clears that date in the package.
        /// </summary>
        public static void SetMetadata(XpsDocument xpsDocument, IXPSMetadata metadata)
        {
            System.IO.Packaging.PackageProperties docProperties = xpsDocument.CoreDocumentProperties;
            docProperties.Category = metadata.Category;
            docProperties.ContentStatus = metadata.ContentStatus;
            docProperties.ContentType = metadata.ContentType;
            docProperties.Created = SetDateTimeProperty(metadata.Created);
            docProperties.Creator = metadata.Creator;
            docProperties.Description = metadata.Description;
            docProperties.Identifier = metadata.Identifier;
            docProperties.Keywords = metadata.Keywords;
            docProperties.Language = metadata.Language;
            docProperties.LastModifiedBy = metadata.LastModifiedBy;
            docProperties.LastPrinted = SetDateTimeProperty(metadata.LastPrinted);
            docProperties.Modified = SetDateTimeProperty(metadata.Modified);
            docProperties.Revision = metadata.Revision;
            docProperties.Subject = metadata.Subject;
            docProperties.Title = metadata.Title;
            docProperties.Version = metadata.Version;
        }

        /// <summary>
        /// Copies bufferSize bytes out of the caller's memory, so the caller's buffer is not held
        /// once this returns. The previous document is detached only after the new one has opened
        /// successfully, so a failed open keeps the old document; when reading the new one's
        /// pages fails, no document stays loaded.
        /// </summary>
        public void LoadDocumentFromBuffer(IntPtr buffer, int bufferSize)
        {
            Uri packLocation;
            lock (lockObject)
            {
                packLocation = new System.Uri("sdk://packLocation" + docNumber.ToString(), System.UriKind.Absolute);
                docNumber++;
            }
            try
            {
                // bufferSize sets the copy length exactly. A negative value makes this allocation
                // throw, which is still inside the try.
                byte[] dataBuffer = new Byte[bufferSize];
                Marshal.Copy(buffer, dataBuffer, 0, bufferSize);
                MemoryStream packStream = new MemoryStream(dataBuffer);
                System.IO.Packaging.Package docPackage = System.IO.Packaging.Package.Open(packStream);
                PackageStore.AddPackage(packLocation, docPackage);
                XpsDocument newDoc = new XpsDocument(docPackage, CompressionOption.Maximum, packLocation.ToString());
                if (newDoc != null)
                {
                    Detach();
                    m_xpsDocument = newDoc;
                    // Detach has just cleared m_DocSequence, so this fetches the new document's
                    // sequence rather than keeping the old one.
                    GetDocSequence();
                }
            }
            catch (Exception e)
            {
                // GetPackage returns null when the failure came before AddPackage, for example in
                // Package.Open, so the close is skipped then.
                System.IO.Packaging.Package newDocPackage = PackageStore.GetPackage(packLocation);
                if (newDocPackage != null)
                    newDocPackage.Close();
                PackageStore.RemovePackage(packLocation);
                // The new document may already have replaced the old one; it goes with its package.
                if (m_xpsDocument != null && m_xpsDocument.Uri == packLocation)
                {
                    m_xpsDocument = null;
                    m_DocSequence = null;
                }

                throw e;
            }
        }

        /// <summary>
        /// Returns 0 for an empty instance or a missing sequence. It reads the cached sequence that
        /// loading and inserting fill through GetDocSequence.
        /// </summary>
        public int GetPageCount()
        {
            int retVal = 0;
            if (m_xpsDocument != null)
            {
                try
                {
                    if (m_DocSequence != null && m_DocSequence.DocumentPaginator != null)
                    {
                        retVal = m_DocSequence.DocumentPaginator.PageCount;
                    }
                }
                catch (Exception e)
                {
                    throw e;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Returns a new CXPSPage holding a copy of page pageNum, made by InitPage with the
        /// document's current metadata and no print ticket. Returns null when nothing is loaded or
        /// no sequence is cached.
        /// </summary>
        public IXPSPage GetFixedPage(int pageNum)
        {
            if (m_xpsDocument != null)
            {
                try
                {
                    if (m_DocSequence != null && m_DocSequence.DocumentPaginator != null)
                    {
                        DocumentPage pageInfo = m_DocSequence.DocumentPaginator.GetPage(pageNum);
                        CXPSPage resPage = new CXPSPage();
                        InitPage(pageInfo.Visual, GetMetadata(m_xpsDocument), resPage, null);
                        return resPage;
                    }
                }
                catch (Exception e)
                {
                    throw e;
                }
            }
            return null;
        }

        public bool IsEmpty()
        {
            return (m_xpsDocument == null);
        }

        /// <summary>
        /// Unregisters the URI before closing the document and clears both fields, so the next
        /// GetDocSequence refetches. Does nothing on an empty instance.
        /// </summary>
        public void Detach()
        {
            try
            {
                if (m_xpsDocument != null)
                {
                    PackageStore.RemovePackage(m_xpsDocument.Uri);
                    m_xpsDocument.Close();
                    m_DocSequence = null;
                    m_xpsDocument = null;
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Both accessors go straight to the loaded document's core properties. The getter builds a
        /// new snapshot each time, so assign it back to apply edits.
        /// </summary>
        public IXPSMetadata Metadata
        {
            get { return GetMetadata(m_xpsDocument); }
            set { SetMetadata(m_xpsDocument, value); }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Builds a new registered package holding the current pages with page inserted at pageNum,
        /// and hands it out through the ref parameters. Those stay null when nothing is loaded or
        /// no paginator exists. On success the package stays open and registered, and the caller
        /// owns it. On a write failure it is unregistered and closed before rethrowing.
        /// </summary>
        private void InsertPageInternal(IXPSPage page,
                                        int pageNum,
                                        ref XpsDocument targetDocument,
                                        ref System.IO.Packaging.Package targetPackage,
                                        ref MemoryStream targetStream)
        {
            if (m_xpsDocument != null)
            {
                System.Uri packLocation;
                lock (lockObject)
                {
                    packLocation = new System.Uri("sdk://packLocation" + docNumber.ToString(), System.UriKind.Absolute);
                    docNumber++;
                }
                if (m_DocSequence != null)
                {
                    if (m_DocSequence.DocumentPaginator != null)
                    {
                        int numPages = m_DocSequence.DocumentPaginator.PageCount;
                        targetStream = new MemoryStream(0);
                        targetPackage = System.IO.Packaging.Package.Open(targetStream,
                                                                 FileMode.CreateNew,
                                                                 FileAccess.ReadWrite);
                        PackageStore.AddPackage(packLocation, targetPackage);
                        try
                        {
                            targetDocument = new XpsDocument(targetPackage, CompressionOption.Maximum, packLocation.ToString());
                            XpsDocumentWriter docWriter = XpsDocument.CreateXpsDocumentWriter(targetDocument);
                            VisualsToXpsDocument visWriter = (VisualsToXpsDocument)docWriter.CreateVisualsCollator();
                            // All pages go into one fixed document through this batch.
                            // EndBatchWrite must run to finish it.
                            visWriter.BeginBatchWrite();
                            // The loop runs numPages + 1 times. j counts only source pages.
                            // Example: 3 pages and pageNum 1 write source 0, the new page, source
                            // 1, source 2. pageNum equal to numPages appends.
                            for (int i = 0, j = 0; i <= numPages; i++)
                            {
                                // Create a new PrintTicket so we can specify the size of each page
                                PrintTicket pageTicket = new PrintTicket();
                                Visual source;
                                if (i == pageNum)
                                {
                                    // page must be a CXPSPage whose m_containerVisual InitPage has
                                    // set. The PrintTicket gives the page its own media size.
                                    source = (page as CXPSPage).m_containerVisual;
                                    pageTicket.PageMediaSize = new PageMediaSize(page.GetWidth(), page.GetHeight());
                                }
                                else
                                {
                                    DocumentPage iPage = m_DocSequence.DocumentPaginator.GetPage(j);
                                    System.Windows.Documents.FixedPage doc = iPage.Visual as System.Windows.Documents.FixedPage;

                                    // Source pages are wrapped in a ContainerVisual too, matching
                                    // how InitPage stores the inserted page, and keep their own
                                    // width and height.
                                    ContainerVisual containerVisual = new ContainerVisual();
                                    containerVisual.Children.Add(doc);
                                    source = containerVisual;

                                    pageTicket.PageMediaSize = new PageMediaSize(doc.Width, doc.Height);
                                    j++;
                                }
                                visWriter.Write(source, pageTicket);
                            }
                            visWriter.EndBatchWrite();
                        }
                        catch (Exception e)
                        {
                            // A failed write leaves no temporary package registered or open.
                            PackageStore.RemovePackage(packLocation);
                            targetPackage.Close();
                            throw e;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the held document with the rebuilt one. packLocation is never set here, so the
        /// new package stays registered as the document's own until a later Detach removes it by
        /// its Uri.
        /// </summary>
        public void InsertPage(IXPSPage page, int pageNum)
        {
            System.Uri packLocation = null;
            try
            {
                XpsDocument targetDocument = null;
                System.IO.Packaging.Package targetPackage = null;
                MemoryStream targetStream = null;
                InsertPageInternal(page, pageNum, ref targetDocument, ref targetPackage, ref targetStream);
                if (targetDocument != null && targetPackage != null && targetStream != null)
                {
                    if (m_xpsDocument != null)
                    {
                        Detach();
                        m_xpsDocument = targetDocument;
                        GetDocSequence();
                    }
                }
            }
            catch (Exception e)
            {

                throw e;
            }
            finally
            {
                if (packLocation != null)
                {
                    PackageStore.RemovePackage(packLocation);
                }
            }
        }

        /// <summary>
        /// Builds the same rebuilt package but leaves the held document unchanged. The new bytes go
        /// into a fresh HGlobal block returned through buffer and bufferSize.
        /// </summary>
        public void InsertPageAndSave(IXPSPage page, int pageNum, ref IntPtr buffer, ref int bufferSize)
        {
            System.Uri packLocation = null;
            try
            {
                XpsDocument targetDocument = null;
                System.IO.Packaging.Package targetPackage = null;
                MemoryStream targetStream = null;
                InsertPageInternal(page, pageNum, ref targetDocument, ref targetPackage, ref targetStream);
                if (targetDocument != null && targetPackage != null && targetStream != null)
                {
                    // The URI is taken first, so the finally unregisters the package even if
                    // copying fails.
                    packLocation = targetDocument.Uri;
                    // Closing the document and the package flushes the finished package into
                    // targetStream before its bytes are read.
                    targetDocument.Close();
                    targetPackage.Close();
                    buffer = Marshal.AllocHGlobal((int)targetStream.Length);
                    bufferSize = (int)targetStream.Length;
                    // GetBuffer can be longer than the data, so only Length bytes are copied. The
                    // caller frees the block with FreeBuffer.
                    Marshal.Copy(targetStream.GetBuffer(), 0, buffer, (int)targetStream.Length);
                    targetStream.Close();
                }
            }
            catch (Exception e)
            {

                throw e;
            }
            finally
            {
                if (packLocation != null)
                {
                    PackageStore.RemovePackage(packLocation);
                }
            }
        }

        /// <summary>
        /// Writes a new package with every page in its original place except the two swapped ones,
        /// copies the core properties across, and returns the bytes in a new HGlobal block. The
        /// held document is unchanged. Example: 4 pages and swap (0, 2) give order 2, 1, 0, 3.
        /// Equal numbers copy the document as is.
        /// </summary>
        public void SwapPagesAndSave(int pageNum1, int pageNum2, ref IntPtr buffer, ref int bufferSize)
        {
            if (m_xpsDocument != null)
            {
                System.Uri packLocation;
                lock (lockObject)
                {
                    packLocation = new System.Uri("sdk://packLocation" + docNumber.ToString(), System.UriKind.Absolute);
                    docNumber++;
                }

                try
                {
                    if (m_DocSequence != null)
                    {
                        if (m_DocSequence.DocumentPaginator != null)
                        {
                            Int32 numPages = m_DocSequence.DocumentPaginator.PageCount;

                            // Both numbers must lie in 0..numPages − 1. The finally still runs
                            // after this throw, and unregisters the not-yet-added URI.
                            if ((pageNum1 < 0) ||
                                (pageNum2 < 0) ||
                                (pageNum1 >= numPages) ||
                                (pageNum2 >= numPages))
                            {
                                throw new Exception("Invalid page number");
                            }

                            using (MemoryStream targetStream = new MemoryStream(0))
                            {
                                using (System.IO.Packaging.Package targetPackage = System.IO.Packaging.Package.Open(targetStream,
                                                                               FileMode.CreateNew,
                                                                               FileAccess.ReadWrite))
                                {
                                    PackageStore.AddPackage(packLocation, targetPackage);
                                    XpsDocument targetDocument = new XpsDocument(targetPackage, CompressionOption.Maximum, packLocation.ToString());
                                    XpsDocumentWriter docWriter = XpsDocument.CreateXpsDocumentWriter(targetDocument);
                                    VisualsToXpsDocument visWriter = (VisualsToXpsDocument)docWriter.CreateVisualsCollator();
                                    visWriter.BeginBatchWrite();

                                    // Both pages are fetched before the loop, so each can be
                                    // written at the other's index.
                                    DocumentPage sourcePage1 = m_DocSequence.DocumentPaginator.GetPage(pageNum1);
                                    DocumentPage sourcePage2 = m_DocSequence.DocumentPaginator.GetPage(pageNum2);

                                    for (int i = 0; i < numPages; i++)
                                    {
                                        Visual source;
                                        if (i == pageNum1)
                                        {
                                            source = sourcePage2.Visual;
                                        }
                                        else if (i == pageNum2)
                                        {
                                            source = sourcePage1.Visual;
                                        }
                                        else
                                        {
                                            source = m_DocSequence.DocumentPaginator.GetPage(i).Visual;
                                        }
                                        ContainerVisual containerVisual = new ContainerVisual();
                                        containerVisual.Children.Add(source);
                                        PrintTicket pageTicket = new PrintTicket();
                                        // Each output page keeps the size of the FixedPage written
                                        // there, so swapped pages keep their own dimensions.
                                        pageTicket.PageMediaSize = new PageMediaSize((source as System.Windows.Documents.FixedPage).Width,
                                                                                     (source as System.Windows.Documents.FixedPage).Height);
                                        visWriter.Write(containerVisual, pageTicket);
                                    }
                                    visWriter.EndBatchWrite();
                                    // Dates travel as text through the current culture, so they
                                    // come back unchanged when both steps run under the same
                                    // culture.
                                    IXPSMetadata metadata = GetMetadata(m_xpsDocument);
                                    SetMetadata(targetDocument, metadata);
                                    targetDocument.Close();
                                    targetPackage.Close();
                                }
                                // The package's using block has closed it, so targetStream now
                                // holds the complete package.
                                buffer = Marshal.AllocHGlobal((int)targetStream.Length);
                                bufferSize = (int)targetStream.Length;
                                Marshal.Copy(targetStream.GetBuffer(), 0, buffer, (int)targetStream.Length);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    throw e;
                }
                finally
                {
                    PackageStore.RemovePackage(packLocation);
                }
            }
        }

        /// <summary>
        /// Removes the inclusive range startPage..endPage and returns the rest as a new package in
        /// an HGlobal block, with core properties copied. The held document is unchanged. Example:
        /// 5 pages with range 1..2 keep pages 0, 3 and 4. The range must lie inside the document
        /// with startPage ≤ endPage.
        /// </summary>
        public void DeletePagesAndSave(int startPage, int endPage, ref IntPtr buffer, ref int bufferSize)
        {
            if (m_xpsDocument != null)
            {
                Uri packLocation;
                lock (lockObject)
                {
                    packLocation = new System.Uri("sdk://packLocation" + docNumber.ToString(), System.UriKind.Absolute);
                    docNumber++;
                }

                try
                {
                    if (m_DocSequence != null)
                    {
                        if (m_DocSequence.DocumentPaginator != null)
                        {
                            int numPages = m_DocSequence.DocumentPaginator.PageCount;

                            if ((startPage < 0) ||
                                (endPage < 0) ||
                                (startPage >= numPages) ||
                                (endPage >= numPages) ||
                                (startPage > endPage))
                            {
                                throw new Exception("Invalid page number");
                            }

                            using (MemoryStream targetStream = new MemoryStream(0))
                            {
                                using (System.IO.Packaging.Package targetPackage = System.IO.Packaging.Package.Open(targetStream,
                                                                               FileMode.CreateNew,
                                                                               FileAccess.ReadWrite))
                                {
                                    PackageStore.AddPackage(packLocation, targetPackage);
                                    XpsDocument targetDocument = new XpsDocument(targetPackage, CompressionOption.Maximum, packLocation.ToString());
                                    XpsDocumentWriter docWriter = XpsDocument.CreateXpsDocumentWriter(targetDocument);
                                    VisualsToXpsDocument visWriter = (VisualsToXpsDocument)docWriter.CreateVisualsCollator();
                                    visWriter.BeginBatchWrite();

                                    for (int i = 0; i < numPages; i++)
                                    {
                                        if ((i < startPage) || (i > endPage))
                                        {
                                            DocumentPage iPage = m_DocSequence.DocumentPaginator.GetPage(i);
                                            ContainerVisual containerVisual = new ContainerVisual();
                                            containerVisual.Children.Add(iPage.Visual);
                                            PrintTicket pageTicket = new PrintTicket();
                                            pageTicket.PageMediaSize = new PageMediaSize((iPage.Visual as System.Windows.Documents.FixedPage).Width,
                                                                                         (iPage.Visual as System.Windows.Documents.FixedPage).Height);
                                            visWriter.Write(containerVisual, pageTicket);
                                        }
                                    }
                                    visWriter.EndBatchWrite();
                                    IXPSMetadata metadata = GetMetadata(m_xpsDocument);
                                    SetMetadata(targetDocument, metadata);
                                    targetDocument.Close();
                                    targetPackage.Close();
                                }
                                buffer = Marshal.AllocHGlobal((int)targetStream.Length);
                                bufferSize = (int)targetStream.Length;
                                Marshal.Copy(targetStream.GetBuffer(), 0, buffer, (int)targetStream.Length);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    throw e;
                }
                finally
                {
                    PackageStore.RemovePackage(packLocation);
                }
            }
        }

        /// <summary>
        /// Reports the size of page page from the cached sequence. If the page is null, width and
        /// height keep the caller's values.
        /// </summary>
        public void GetPageInfo(int page, ref double width, ref double height)
        {
            try
            {
                DocumentPage iPage = m_DocSequence.DocumentPaginator.GetPage(page);
                if (iPage != null)
                {
                    width = (iPage.Visual as System.Windows.Documents.FixedPage).Width;
                    height = (iPage.Visual as System.Windows.Documents.FixedPage).Height;
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Releases a block returned by InsertPageAndSave, SwapPagesAndSave or DeletePagesAndSave.
        /// Free each block only once.
        /// </summary>
        public void FreeBuffer(IntPtr lpBuffer)
        {
            Marshal.FreeHGlobal(lpBuffer);
        }

        public void GetVersion(ref Int32 major, ref Int32 minor, ref Int32 update)
        {
            Version vers = Assembly.GetExecutingAssembly().GetName().Version;
            major = vers.Major;
            minor = vers.Minor;
            update = vers.Revision;


        }
        #endregion

    }
}
