#pragma warning disable 0626
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.TeamFoundation.Migration.SubversionAdapter.Interop.Subversion;
using Microsoft.TeamFoundation.Migration.SubversionAdapter.Interop.Subversion.DynamicInvocation;

namespace Microsoft.TeamFoundation.Migration.SubversionAdapter.Interop.Subversion {
    internal unsafe class Module1 {
        [DllImport(NativeImportHelper.KERNEL32, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
        [SuppressUnmanagedCodeSecurity]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        public static extern void* LocalFree(void* hMem);

        [DllImport(NativeImportHelper.KERNEL32, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
        [SuppressUnmanagedCodeSecurity]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        public static extern int FreeLibrary(HINSTANCE__* hLibModule);

        [DllImport(NativeImportHelper.KERNEL32, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
        [SuppressUnmanagedCodeSecurity]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        public static extern HINSTANCE__* LoadLibraryW(char* lpLibFileName);

        [DllImport(NativeImportHelper.KERNEL32, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
        [SuppressUnmanagedCodeSecurity]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        public static extern int SetDllDirectoryW(char* lpPathName);

        [DllImport(NativeImportHelper.KERNEL32, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
        [SuppressUnmanagedCodeSecurity]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        public static extern uint GetLastError();

        [DllImport(NativeImportHelper.KERNEL32, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
        [SuppressUnmanagedCodeSecurity]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        public static extern uint FormatMessageW(uint dwFlags, void* lpSource, uint dwMessageId, uint dwLanguageId, char* lpBuffer, uint nSize, sbyte** Arguments);

        internal static uint FormatMessage(uint dwFlags, void* lpSource, uint dwMessageId, uint dwLanguageId, char* lpBuffer, uint nSize, sbyte** Arguments) {
            return FormatMessageW(dwFlags, lpSource, dwMessageId, dwLanguageId, lpBuffer, nSize, Arguments);
        }
    }

    namespace DynamicInvocation
    {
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

            private ValueType m_referenceCount;

            public string ProcAddressName 
            {
                get 
                {
                    return m_procAddressName;
                }
            }

            public int References 
            {
                get 
                {
                    return (int)m_referenceCount;
                }
            }

            protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool p) {
                if (p)
                {
                    OnDisposing();
                }
            }

            public void Dispose() {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
        }

        internal unsafe class Library :  IDisposable
        {
            private FileInfo m_library;

            private HINSTANCE__* m_handle;

            private readonly Dictionary<string, ProcAddress> m_Addresses;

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

            private void __disposing() {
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
                [return: MarshalAs(UnmanagedType.U1)]
                get 
                {
                    return (m_handle != null);
                }
            }

            public void Unload() {
                if (m_handle != null)
                {
                    ProcAddress tmpProcAddress;
                    foreach (ProcAddress item_loopVariable0 in m_Addresses.Values)
                    {
                        tmpProcAddress = item_loopVariable0;
                        if (tmpProcAddress.References > 1)
                        {
                            string tmpLibName = m_library.Name;
                            string tmpMessage = string.Format("The function {0} in module {1} is still referenced. Unable to unload the module", tmpProcAddress.ProcAddressName, tmpLibName);
                            Debug.Fail(tmpMessage);
                            throw new LibraryUnloadException(tmpMessage);
                        }
                    }
                    Module1.FreeLibrary(m_handle);
                    m_handle = null;
                    m_Addresses.Clear();
                }
            }

            protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool p) {
                if (p)
                {
                    __disposing();
                }
            }

            public void Dispose() {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
        }
    }
}
