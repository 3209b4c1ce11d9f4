/*
 * Checks whether a file carries a valid Authenticode signature by calling WinVerifyTrust from
 * wintrust.dll without showing any UI. Verify copies a file-info structure and a trust-data
 * structure into unmanaged memory, then asks for the generic verify action and maps the status
 * code to one of three results. The raw status is returned as well, so callers can log it. Both
 * unmanaged blocks are freed in the finally block, even when marshalling or the call throws.
 */
using System;
using System.Runtime.InteropServices;

namespace MyVpnWindows
{
    /// <summary>
    /// Verify also returns the raw status. It is 0 for Valid, is negative for any failure code from
    /// the call, and stays -1 when an exception is thrown before the call returns.
    /// </summary>
    public enum AuthenticodeResult
    {
        Valid,       // подписан валидной цепочкой
        Unsigned,    // подписи нет вовсе
        Invalid      // подпись есть, но испорчена ИЛИ недоверенный сертификат
    }

    /// <summary>
    /// Проверка Authenticode-подписи через wintrust.dll (WinVerifyTrust).
    /// </summary>
    public static class AuthenticodeVerifier
    {
        /// <summary>
        /// These failure codes count as no signature. They are compared as uint, because the int
        /// status comes back negative: status -2146762496 cast to uint is 0x800B0100.
        /// </summary>
        private const uint TRUST_E_NOSIGNATURE = 0x800B0100;
        private const uint TRUST_E_SUBJECT_FORM_UNKNOWN = 0x800B0003;
        private const uint TRUST_E_PROVIDER_UNKNOWN = 0x800B0001;

        /// <summary>
        /// WINTRUST_FILE_INFO из wintrust.h, поля в порядке:
        /// cbStruct ; pcwszFilePath ; hFile ; pgKnownSubject.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// WINTRUST_DATA из wintrust.h.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_DATA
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
        }

        /// <summary>
        /// The field is not readonly because it is passed by ref to WinVerifyTrust, and C# does not
        /// allow a ref to a static readonly field outside a static constructor.
        /// </summary>
        private static Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 =
            new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");

        /// <summary>
        /// Passing INVALID_HANDLE_VALUE as the window handle tells WinVerifyTrust there is no
        /// interactive user, which matches the no-UI choice.
        /// </summary>
        private static readonly IntPtr InvalidHandle = new IntPtr(-1); // INVALID_HANDLE_VALUE

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [In] ref Guid pgActionID, IntPtr pWVTData);

        /// <summary>
        /// Проверяет Authenticode-подпись <paramref name="filePath"/>, БЕЗ показа UI
        /// (WTD_UI_NONE) и БЕЗ проверки отзыва сертификата
        /// (WTD_REVOKE_NONE).
        /// </summary>
        public static AuthenticodeResult Verify(string filePath, out int rawStatus)
        {
            // Set before anything can throw, so callers that see the catch path get -1 rather than
            // an unset status.
            rawStatus = -1;
            IntPtr pathPtr = IntPtr.Zero;
            IntPtr dataPtr = IntPtr.Zero;
            try
            {
                WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO
                {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)),
                    pcwszFilePath = filePath,
                    hFile = IntPtr.Zero,
                    pgKnownSubject = IntPtr.Zero
                };
                // Must be filled before the trust data is built, because data.pFile points at this
                // block. The path string is marshalled into it as a separate native allocation.
                pathPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
                Marshal.StructureToPtr(fileInfo, pathPtr, false);

                WINTRUST_DATA data = new WINTRUST_DATA
                {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA)),
                    dwUIChoice = 2, // NONE
                    fdwRevocationChecks = 0, // NONE
                    dwUnionChoice = 1, // FILE
                    pFile = pathPtr,
                    dwStateAction = 0, // IGNORE (одноразовая проверка)
                    dwProvFlags = 0
                };
                // WINTRUST_DATA holds no marshalled strings, so a plain FreeHGlobal is enough to
                // release it later.
                dataPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_DATA)));
                Marshal.StructureToPtr(data, dataPtr, false);

                int status = WinVerifyTrust(InvalidHandle, ref WINTRUST_ACTION_GENERIC_VERIFY_V2, dataPtr);
                rawStatus = status;

                if (status == 0)
                    return AuthenticodeResult.Valid;

                // A negative status becomes a large uint here, so it can match the uint constants
                // above.
                uint u = (uint)status;
                if (u == TRUST_E_NOSIGNATURE || u == TRUST_E_SUBJECT_FORM_UNKNOWN || u == TRUST_E_PROVIDER_UNKNOWN)
                    return AuthenticodeResult.Unsigned;

                // Недоверенный корень, несовпадение хэша, просрочка и т.п. — всё,
                // что НЕ "вовсе без подписи", считается недействительной подписью.
                return AuthenticodeResult.Invalid;
            }
            catch
            {
                // Any exception, such as a marshalling failure, is reported as Invalid and never
                // as Unsigned. A failed check never passes as unsigned.
                return AuthenticodeResult.Invalid;
            }
            finally
            {
                // DestroyStructure освобождает строку пути, выделенную маршалингом.
                if (dataPtr != IntPtr.Zero) Marshal.FreeHGlobal(dataPtr);
                // The order matters. DestroyStructure frees the native path string stored inside
                // the block, and only then is the block itself freed. The empty catch makes sure
                // FreeHGlobal still runs if destroying fails.
                if (pathPtr != IntPtr.Zero)
                {
                    try { Marshal.DestroyStructure(pathPtr, typeof(WINTRUST_FILE_INFO)); }
                    catch { }
                    Marshal.FreeHGlobal(pathPtr);
                }
            }
        }
    }
}
