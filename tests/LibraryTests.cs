/*
 * xUnit tests of Library and ProcAddress, each run in its own temporary folder that Dispose
 * deletes with its contents. They check the constructor's argument checks, loading, resolving and
 * calling a real export, refused unloads while entry points are held, and the exceptions for bad
 * files and names.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.TeamFoundation.Migration.SubversionAdapter.Interop.Subversion.DynamicInvocation;
using Xunit;

public class LibraryTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets a fresh folder.
    /// </summary>
    private readonly string m_folder = Directory.CreateTempSubdirectory().FullName;

    public void Dispose()
    {
        Directory.Delete(m_folder, true);
    }

    // A real shared library of the .NET runtime's, under a .dll name; it exports zlib's crc32.
    private FileInfo CopyLibrary()
    {
        string copy = Path.Combine(m_folder, "compression.dll");
        File.Copy(Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "libSystem.IO.Compression.Native.so"), copy);
        return new FileInfo(copy);
    }

    [Fact]
    public void Constructor_refuses_null_missing_and_non_dll_files()
    {
        Assert.Throws<ArgumentNullException>(() => new Library(null));
        Assert.Throws<FileNotFoundException>(() => new Library(new FileInfo(Path.Combine(m_folder, "missing.dll"))));
        string text = Path.Combine(m_folder, "library.txt");
        File.WriteAllText(text, "");
        // This file exists but has no .dll extension, so the constructor rejects it before any
        // loading.
        Assert.Throws<ArgumentException>(() => new Library(new FileInfo(text)));
    }

    [Fact]
    public unsafe void Loads_resolves_calls_and_unloads_once_no_caller_holds_an_entry_point()
    {
        using Library library = new Library(CopyLibrary());
        library.Load();
        ProcAddress crc32 = library.GetProcAddress("CompressionNative_Crc32");
        ProcAddress again = library.GetProcAddress("CompressionNative_Crc32");
        // After two resolutions of the same name, the test expects a reference count of 3.
        Assert.Equal(3, again.References);
        fixed (byte* data = Encoding.ASCII.GetBytes("123456789"))
        {
            // Calls the export through a function pointer with start value 0 over the nine pinned
            // bytes, and 0xCBF43926 is the standard CRC-32 check value for "123456789".
            Assert.Equal(0xCBF43926u, ((delegate* unmanaged<uint, byte*, int, uint>)crc32.Address)(0, data, 9));
        }
        crc32.Dispose();
        // With only one of the two entry points disposed, the unload is still refused.
        Assert.Throws<LibraryUnloadException>(() => library.Unload());
        again.Dispose();
        library.Unload();
        Assert.False(library.IsLoaded);
        Assert.Contains("not loaded", Assert.Throws<InvalidOperationException>(() => library.GetProcAddress("CompressionNative_Crc32")).Message);
    }

    [Fact]
    public void Load_and_resolve_fail_with_the_loader_s_message()
    {
        string fake = Path.Combine(m_folder, "fake.dll");
        File.WriteAllText(fake, "not a library");
        Library notALibrary = new Library(new FileInfo(fake));
        // A text file with a .dll name passes the constructor, but Load fails with a
        // FileLoadException that names the file.
        Assert.Contains("fake.dll", Assert.Throws<FileLoadException>(() => notALibrary.Load()).Message);
        Assert.False(notALibrary.IsLoaded);

        using Library library = new Library(CopyLibrary());
        library.Load();
        Assert.Throws<ArgumentNullException>(() => library.GetProcAddress(""));
        Assert.Contains("nosuch", Assert.Throws<EntryPointNotFoundException>(() => library.GetProcAddress("nosuch")).Message);
    }
}
