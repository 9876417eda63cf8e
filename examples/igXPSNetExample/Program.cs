// A COM host's part, in a few calls: load an .xps file from unmanaged memory, read its pages,
// turn the first page and append it, and write the result beside the input. WPF runs on Windows
// only.
using System;
using System.IO;
using System.Runtime.InteropServices;
using igXPSNet;

class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        byte[] input = File.ReadAllBytes(args[0]);
        IntPtr inputBuffer = Marshal.AllocHGlobal(input.Length);
        Marshal.Copy(input, 0, inputBuffer, input.Length);

        IXPSDocument document = new CXPSDocument();
        document.LoadDocumentFromBuffer(inputBuffer, input.Length);
        Marshal.FreeHGlobal(inputBuffer);
        double width = 0, height = 0;
        document.GetPageInfo(0, ref width, ref height);
        Console.WriteLine("pages: {0}, page 0: {1} x {2}", document.GetPageCount(), width, height);

        IXPSPage page = document.GetFixedPage(0);
        page.Rotate(90, 1);
        IntPtr output = IntPtr.Zero;
        int outputSize = 0;
        document.InsertPageAndSave(page, document.GetPageCount(), ref output, ref outputSize);

        byte[] result = new byte[outputSize];
        Marshal.Copy(output, result, 0, outputSize);
        string outputFile = Path.ChangeExtension(args[0], ".edited.xps");
        File.WriteAllBytes(outputFile, result);
        document.FreeBuffer(output);
        Console.WriteLine("written: {0} ({1} bytes)", outputFile, outputSize);
    }
}
