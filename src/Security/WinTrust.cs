using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace WelroLia.NamedPipe.Security
{
    public static class WinTrust
    {
        [DllImport("Wintrust.dll", PreserveSig = true, SetLastError = false)]
        private static extern uint WinVerifyTrust(IntPtr hWnd, IntPtr pgActionID, IntPtr pWinTrustData);


        // This is where the actual verification happen or at least calls the verification methods from Wintrust.dll
        private static uint WinVerifyTrust(string fileName)
        {
            // This is the action GUID passed to WinVerifyTrust to select the verification policy.
            Guid guidAction = new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");

            // Starts non-zero, so the result is "not trusted" unless the call returns 0.
            uint result = 1;

            // These structs will be filled in further down
            using (WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO(fileName, Guid.Empty))
            // Struct we need to pass as the data to the WinVerifyTrust call
            using (WINTRUST_DATA wdata = new WINTRUST_DATA(fileInfo))
            using (UnmanagedPointer guidUnmanagedPointer = new UnmanagedPointer(Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid))), AllocMethod.HGlobal))
            using (UnmanagedPointer wvtDataUnmanagedPointer = new UnmanagedPointer(Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_DATA))), AllocMethod.HGlobal))
            {
                IntPtr pGuid = (IntPtr)guidUnmanagedPointer;
                IntPtr pData = (IntPtr)wvtDataUnmanagedPointer;

                // Marshall data from the structs to unmanaged memory. Note that we are allocating using AllocHGlobal before we do this, in the struct wrapper class.
                Marshal.StructureToPtr(guidAction, pGuid, true);
                // The managed struct is copied into unmanaged memory, and pData must stay
                // allocated until WinVerifyTrust returns. That is why the call sits inside the
                // using blocks.
                Marshal.StructureToPtr(wdata, pData, true);
                result = WinVerifyTrust(IntPtr.Zero, pGuid, pData);
            }

            return result;
        }


        public static bool IsTrusted(string fileName)
        {
            return WinVerifyTrust(fileName) == 0; // value of 0 means the file is trusted
        }
    }


    // Defines used for different values of the WINTRUST structure
    internal struct WINTRUST_FILE_INFO : IDisposable
    {
        // size of the structure
        public uint cbStruct;
        // Required, pcwszFilePath contains the full path of the file to be trusted
        [MarshalAs(UnmanagedType.LPTStr)]
        public string pcwszFilePath;

        // Optional
        public IntPtr hFile;

        // Optional - will always be null. Could be a pointer to a Guid that represents the type of file that is being checked.
        public IntPtr pgKnownSubject;
        

        /// <summary>
        /// cbStruct must hold the marshalled size so that WinTrust can read the struct correctly.
        /// An empty subject leaves pgKnownSubject as a null pointer.
        /// </summary>
        public WINTRUST_FILE_INFO(string fileName, Guid subject)
        {
            cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
            pcwszFilePath = fileName;

            if (subject != Guid.Empty)
            {
                // allocate memory if the subject is anything other than empty.
                pgKnownSubject = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid)));
                Marshal.StructureToPtr(subject, pgKnownSubject, true);
            }
            else
            {
                // just set it to null if it is empty
                pgKnownSubject = IntPtr.Zero;
            }

            hFile = IntPtr.Zero;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Memory is freed only when a subject GUID was allocated. Because this is a struct, a copy
        /// that is disposed again would free the same pointer twice.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (pgKnownSubject != IntPtr.Zero)
            {
                // free the memory if this struct is ever disposed of.
                Marshal.DestroyStructure(pgKnownSubject, typeof(Guid));
                Marshal.FreeHGlobal(pgKnownSubject);
            }
        }
    }


    /// <summary>
    /// Asks WinVerifyTrust to check one file and to show no UI. It holds only pointers and
    /// integers, so StructureToPtr with fDeleteOld set has nothing to free in fresh memory. The
    /// file info is copied into unmanaged memory that pFile points to, and Dispose frees it.
    /// </summary>
    internal struct WINTRUST_DATA : IDisposable
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;

        public WINTRUST_DATA(WINTRUST_FILE_INFO fileInfo)
        {
            cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
            pPolicyCallbackData = IntPtr.Zero;
            pSIPClientData = IntPtr.Zero;
            // WTD_UI_NONE
            dwUIChoice = 2;
            // WTD_REVOKE_NONE
            fdwRevocationChecks = 0;
            // WTD_CHOICE_FILE
            dwUnionChoice = 1;
            // WTD_STATEACTION_IGNORE
            dwStateAction = 0;
            hWVTStateData = IntPtr.Zero;
            pwszURLReference = IntPtr.Zero;
            dwProvFlags = 0;
            dwUIContext = 0;
            pSignatureSettings = IntPtr.Zero;

            pFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
            Marshal.StructureToPtr(fileInfo, pFile, false);
        }

        public void Dispose()
        {
            // The copy's path string is freed with it.
            Marshal.DestroyStructure(pFile, typeof(WINTRUST_FILE_INFO));
            Marshal.FreeHGlobal(pFile);
        }
    }
}
