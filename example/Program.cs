// The library's start: plays the caller's part for one DLL and the entry points named after it.
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.TeamFoundation.Migration.SubversionAdapter.Interop.Subversion.DynamicInvocation;

// Loads the DLL given as the first argument and resolves each further argument as an entry point,
// printing its address and reference count or the failure. It then tries an unload, disposes the
// resolved entry points and unloads again.
using (Library library = new Library(new FileInfo(args[0])))
{
    library.Load();
    List<ProcAddress> addresses = new List<ProcAddress>();
    for (int i = 1; i < args.Length; i++)
    {
        try
        {
            ProcAddress address = library.GetProcAddress(args[i]);
            addresses.Add(address);
            unsafe
            {
                Console.WriteLine("{0} at 0x{1:X}, References {2}", address.ProcAddressName, (ulong)address.Address, address.References);
            }
        }
        catch (Exception e)
        {
            Console.WriteLine("{0}: {1}", args[i], e.Message);
        }
    }
    // While any resolved entry point is still undisposed, this unload is refused with
    // LibraryUnloadException, so the refusal is printed rather than thrown.
    try
    {
        library.Unload();
    }
    catch (LibraryUnloadException e)
    {
        Console.WriteLine("Unload refused: {0}", e.Message);
    }
    foreach (ProcAddress address in addresses)
    {
        address.Dispose();
    }
    library.Unload();
    Console.WriteLine("{0} loaded: {1}", library.LibraryName, library.IsLoaded);
}
