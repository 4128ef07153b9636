/*
 * Loads a native DLL on demand through kernel32, resolves its exported functions by name and hands
 * out reference-counted wrappers around their addresses. A Library is built from a FileInfo, and
 * Load makes the file's folder the DLL search directory before loading the DLL by bare name.
 * GetProcAddress needs a loaded library; it caches one ProcAddress per export name and returns a
 * new copy that shares the cached entry's boxed counter. Disposing a copy lowers that shared
 * counter, and Unload refuses to free the module while any cached entry's count is above 1.
 * Windows failures become exceptions that carry the system's message text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using Microsoft.TeamFoundation.Migration.SubversionAdapter.Interop.Subversion;
using Microsoft.TeamFoundation.Migration.SubversionAdapter.Interop.Subversion.DynamicInvocation;

namespace Microsoft.TeamFoundation.Migration.SubversionAdapter.Interop.Subversion {
    internal static class NativeImportHelper {
        /// <summary>
        /// Library name used by every DllImport below.
        /// </summary>
        public const string KERNEL32 = "kernel32";
    }

    /// <summary>
    /// Empty struct used only as the pointee type of module handles, so a handle is a typed pointer
    /// rather than a plain void*.
    /// </summary>
    internal struct HINSTANCE__ {
    }

    /// <summary>
    /// SuppressUnmanagedCodeSecurity skips the per-call security stack walk on these kernel32
    /// imports.
    /// </summary>
    internal unsafe class NativeMethods {
        [DllImport(NativeImportHelper.KERNEL32, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern void* LocalFree(void* hMem);

        [DllImport(NativeImportHelper.KERNEL32, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int FreeLibrary(HINSTANCE__* hLibModule);

        [DllImport(NativeImportHelper.KERNEL32, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern HINSTANCE__* LoadLibraryW(char* lpLibFileName);

        [DllImport(NativeImportHelper.KERNEL32, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern void* GetProcAddress(HINSTANCE__* hModule, sbyte* lpProcName);

        [DllImport(NativeImportHelper.KERNEL32, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int SetDllDirectoryW(char* lpPathName);

        [DllImport(NativeImportHelper.KERNEL32, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern uint GetLastError();

        [DllImport(NativeImportHelper.KERNEL32, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern uint FormatMessageW(uint dwFlags, void* lpSource, uint dwMessageId, uint dwLanguageId, char* lpBuffer, uint nSize, sbyte** Arguments);

        /// <summary>
        /// Forwards unchanged to the wide-character FormatMessageW.
        /// </summary>
        internal static uint FormatMessage(uint dwFlags, void* lpSource, uint dwMessageId, uint dwLanguageId, char* lpBuffer, uint nSize, sbyte** Arguments) {
            return FormatMessageW(dwFlags, lpSource, dwMessageId, dwLanguageId, lpBuffer, nSize, Arguments);
        }
    }

    namespace DynamicInvocation
    {
        /// <summary>
        /// Thrown by Library.Unload when an undisposed ProcAddress copy blocks freeing the module.
        /// </summary>
        internal class LibraryUnloadException :  Exception
        {
            public LibraryUnloadException(string message) : base(message)
            {
            }
        }

        /// <summary>
        /// Carries a DLL name and an entry point for a method; it only stores them.
        /// </summary>
        [AttributeUsage(AttributeTargets.Method)]
        internal class DynamicInvocationAttribute :  Attribute
        {
            private string m_dllName;

            private string m_entryPoint;

            public DynamicInvocationAttribute(string dllName, string entryPoint) 
            {
                m_dllName = dllName;
                m_entryPoint = entryPoint;
            }

            public string DllName 
            {
                get 
                {
                    return m_dllName;
                }
            }

            public string EntryPoint 
            {
                get 
                {
                    return m_entryPoint;
                }
            }
        }

        internal partial class ProcAddress :  IDisposable
        {
            private string m_procAddressName;

            /// <summary>
            /// A boxed int held as ValueType, so every copy made by the copy constructor points at
            /// the same heap counter, which Interlocked updates in place through Unsafe.Unbox.
            /// </summary>
            private ValueType m_referenceCount;

            public string ProcAddressName 
            {
                get 
                {
                    return m_procAddressName;
                }
            }

            /// <summary>
            /// Reads the shared counter without synchronization.
            /// </summary>
            public int References 
            {
                get 
                {
                    return (int)m_referenceCount;
                }
            }

            /// <summary>
            /// The counter is decremented only on the disposing path.
            /// </summary>
            protected virtual void Dispose(bool disposing) {
                if (disposing)
                {
                    OnDisposing();
                }
            }

            public void Dispose() {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
        }

        internal unsafe partial class ProcAddress
        {
            private void* m_procAddress;

            /// <summary>
            /// A fresh entry starts at 1, which stands for the copy kept in Library's cache.
            /// </summary>
            public ProcAddress(void* procAddress, string procAddressName)
            {
                m_procAddress = procAddress;
                m_procAddressName = procAddressName;
                m_referenceCount = 1;
            }

            /// <summary>
            /// The copy shares the box rather than copying the count. For example, the cached entry
            /// is at 1, a returned copy makes it 2, and disposing that copy brings it back to 1,
            /// which Unload accepts.
            /// </summary>
            public ProcAddress(ProcAddress procAddress)
            {
                m_procAddress = procAddress.m_procAddress;
                m_procAddressName = procAddress.m_procAddressName;
                m_referenceCount = procAddress.m_referenceCount;
                Interlocked.Increment(ref Unsafe.Unbox<int>(m_referenceCount));
            }

            public void* Address
            {
                get
                {
                    return m_procAddress;
                }
            }

            private void OnDisposing() {
                Interlocked.Decrement(ref Unsafe.Unbox<int>(m_referenceCount));
            }
        }

        internal unsafe class Library :  IDisposable
        {
            /// <summary>
            /// The file given to the constructor; Load and the error messages use its name and
            /// folder.
            /// </summary>
            private FileInfo m_library;

            private HINSTANCE__* m_handle;

            /// <summary>
            /// Cache of resolved exports keyed by name; GetProcAddress locks it while reading and
            /// adding.
            /// </summary>
            private readonly Dictionary<string, ProcAddress> m_Addresses;

            /// <summary>
            /// Makes FormatMessage allocate the message buffer itself and write its address into
            /// lpBuffer; the caller releases it with LocalFree.
            /// </summary>
            private const uint FORMAT_MESSAGE_ALLOCATE_BUFFER = 0x100;

            /// <summary>
            /// Leaves any %n placeholders in the system text unexpanded, since no arguments are
            /// passed.
            /// </summary>
            private const uint FORMAT_MESSAGE_IGNORE_INSERTS = 0x200;

            /// <summary>
            /// Looks the error code up in the system message table.
            /// </summary>
            private const uint FORMAT_MESSAGE_FROM_SYSTEM = 0x1000;

            /// <summary>
            /// Throws InvalidOperationException before a successful Load or after Unload, so
            /// callers fail early instead of passing a null handle to native code.
            /// </summary>
            private HINSTANCE__* Handle 
            {
                get 
                {
                    if (m_handle == null)
                    {
                        string tmpLibName = m_library.Name;
                        throw new InvalidOperationException(string.Format("The Library {0} is not loaded", tmpLibName));
                    }
                    return m_handle;
                }
            }

            /// <summary>
            /// Only validates; nothing is loaded until Load. The extension check ignores case, so
            /// "SVN.DLL" passes and "svn.so" is rejected with ArgumentException.
            /// </summary>
            public Library(FileInfo library) 
            {
                if (null == library)
                {
                    throw new ArgumentNullException("library");
                }
                if (!library.Exists)
                {
                    throw new FileNotFoundException("The file was not found.", library.FullName);
                }
                if (!string.Equals(library.Extension, ".dll", StringComparison.OrdinalIgnoreCase))
                {
                    throw new ArgumentException(string.Format("The file {0} is not a valid library", library.Name));
                }
                m_Addresses = new Dictionary<string, ProcAddress>();
                m_library = library;
                m_handle = null;
            }

            /// <summary>
            /// Runs only from Dispose(true); Unload can throw LibraryUnloadException out of Dispose
            /// while copies are still referenced.
            /// </summary>
            private void OnDisposing() {
                if (m_handle != null) {
                    Unload();
                }
            }

            public string LibraryName 
            {
                get 
                {
                    return m_library.Name;
                }
            }

            public DirectoryInfo LibraryDirectory 
            {
                get 
                {
                    return m_library.Directory;
                }
            }

            public bool IsLoaded 
            {
                get 
                {
                    return (m_handle != null);
                }
            }

            /// <summary>
            /// Turns the thread's last Win32 error code into readable system text for the exception
            /// messages.
            /// </summary>
            private static string GetLastErrorMessage() {
                uint tmpError = NativeMethods.GetLastError();
                char* tmpBuffer = null;
                // Because of ALLOCATE_BUFFER, the address of tmpBuffer is passed cast to char*,
                // and the system stores the address of its own allocation there; nSize 0 is the
                // minimum it allocates.
                NativeMethods.FormatMessage(FORMAT_MESSAGE_ALLOCATE_BUFFER | FORMAT_MESSAGE_FROM_SYSTEM | FORMAT_MESSAGE_IGNORE_INSERTS, null, tmpError, 0, (char*)&tmpBuffer, 0, null);
                // Copied into a managed string before LocalFree releases the native buffer.
                string tmpMessage = new string(tmpBuffer);
                NativeMethods.LocalFree(tmpBuffer);
                return tmpMessage;
            }

            /// <summary>
            /// Does nothing if already loaded. The library's own folder is set as the DLL directory
            /// first so that LoadLibraryW, given only the file name, can find it and its dependent
            /// DLLs there; the setting is process-wide and stays after this call.
            /// </summary>
            public void Load() {
                if (m_handle == null)
                {
                    // fixed pins the string and yields a null-terminated pointer that stays valid
                    // for the native call.
                    fixed (char* tmpDirectory = LibraryDirectory.FullName)
                    {
                        if (NativeMethods.SetDllDirectoryW(tmpDirectory) == 0)
                        {
                            throw new FileLoadException(GetLastErrorMessage(), m_library.FullName);
                        }
                    }
                    fixed (char* tmpLibName = LibraryName)
                    {
                        m_handle = NativeMethods.LoadLibraryW(tmpLibName);
                    }
                    if (m_handle == null)
                    {
                        throw new FileLoadException(GetLastErrorMessage(), m_library.FullName);
                    }
                }
            }

            /// <summary>
            /// An empty name also throws ArgumentNullException. Handle is read before the lock, so
            /// an unloaded library throws InvalidOperationException here.
            /// </summary>
            public ProcAddress GetProcAddress(string procAddressName) {
                if (string.IsNullOrEmpty(procAddressName))
                {
                    throw new ArgumentNullException("procAddressName");
                }
                HINSTANCE__* tmpHandle = Handle;
                lock (m_Addresses)
                {
                    ProcAddress tmpProcAddress;
                    if (!m_Addresses.TryGetValue(procAddressName, out tmpProcAddress))
                    {
                        // The Win32 lookup takes an ANSI name, so an unmanaged ANSI copy is made;
                        // the finally frees it whether the lookup succeeds or throws.
                        IntPtr tmpName = Marshal.StringToHGlobalAnsi(procAddressName);
                        try
                        {
                            void* tmpAddress = NativeMethods.GetProcAddress(tmpHandle, (sbyte*)tmpName);
                            if (tmpAddress == null)
                            {
                                throw new EntryPointNotFoundException(GetLastErrorMessage());
                            }
                            tmpProcAddress = new ProcAddress(tmpAddress, procAddressName);
                        }
                        finally
                        {
                            Marshal.FreeHGlobal(tmpName);
                        }
                        // Only successful lookups are cached; a missing export is looked up again
                        // on the next call.
                        m_Addresses.Add(procAddressName, tmpProcAddress);
                    }
                    // Every caller gets a new copy that raises the shared count, and must dispose
                    // it or Unload will later refuse to free the module.
                    return new ProcAddress(tmpProcAddress);
                }
            }

            /// <summary>
            /// Does nothing when not loaded. A count above 1 means some returned copy is still
            /// undisposed; in that case Debug.Fail raises an assertion in debug builds, then the
            /// throw leaves the module loaded and the cache unchanged.
            /// </summary>
            public void Unload() {
                if (m_handle != null)
                {
                    foreach (ProcAddress tmpProcAddress in m_Addresses.Values)
                    {
                        if (tmpProcAddress.References > 1)
                        {
                            string tmpLibName = m_library.Name;
                            string tmpMessage = string.Format("The function {0} in module {1} is still referenced. Unable to unload the module", tmpProcAddress.ProcAddressName, tmpLibName);
                            Debug.Fail(tmpMessage);
                            throw new LibraryUnloadException(tmpMessage);
                        }
                    }
                    NativeMethods.FreeLibrary(m_handle);
                    // Clearing the handle and the cache makes a later Load start fresh, so
                    // addresses are resolved again from the newly loaded module rather than reused
                    // from the freed one.
                    m_handle = null;
                    m_Addresses.Clear();
                }
            }

            /// <summary>
            /// The module is unloaded only when called from Dispose, not from a finalizer path.
            /// </summary>
            protected virtual void Dispose(bool disposing) {
                if (disposing)
                {
                    OnDisposing();
                }
            }

            public void Dispose() {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
        }
    }
}
