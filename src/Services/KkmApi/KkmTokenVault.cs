/*
 * Stores, reads and deletes per-register tokens as generic Windows credentials through the
 * advapi32 Cred functions, keyed by a target built from a folder name and the RNM. TryRead tells a
 * missing or empty entry apart from a store that could not be opened, so callers never mistake an
 * access failure for absence. Write copies the UTF-8 token into unmanaged memory, writes it, frees
 * that memory and then confirms the write by reading it back through TryRead under the same
 * target. Delete counts an entry that is already gone as success.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace EvvoDex.Services.KkmApi
{
    /// <summary>
    /// Токены касс в Windows Credential Manager: запись Generic с
    /// Persist = LocalMachine, цель «папка/KkmApiToken/РНМ».
    /// </summary>
    public static class KkmTokenVault
    {
        /// <summary>
        /// Three-way outcome of TryRead. Error must not be handled like NotFound, or a caller such
        /// as LiteMigration would write over a token it merely failed to read.
        /// </summary>
        public enum ReadResult
        {
            /// <summary>Токен прочитан.</summary>
            Found,
            /// <summary>Записи нет (ERROR_NOT_FOUND) — структурный сигнал.</summary>
            NotFound,
            /// <summary>Хранилище не открылось — это не «нет токена».</summary>
            Error
        }

        /// <summary>
        /// Placeholder RNM used as a key; LiteMigration leaves it out when it collects the
        /// registers to copy tokens for.
        /// </summary>
        public const string PendingRnm = "pending";

        private const uint CRED_TYPE_GENERIC = 1;
        private const uint CRED_PERSIST_LOCAL_MACHINE = 2;

        /// <summary>
        /// Managed mirror of the Win32 CREDENTIAL layout. Field order and types must match it
        /// exactly, because CredWrite reads it by ref and TryRead builds it from the pointer that
        /// CredRead returns. Strings are marshalled as UTF-16 because of CharSet.Unicode.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct CREDENTIAL
        {
            public uint Flags;
            public uint Type;
            public string? TargetName;
            public string? Comment;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
            /// <summary>
            /// Size is in bytes, not characters; Write fills it from the UTF-8 byte count.
            /// </summary>
            public uint CredentialBlobSize;
            public IntPtr CredentialBlob;
            public uint Persist;
            public uint AttributeCount;
            public IntPtr Attributes;
            public string? TargetAlias;
            public string? UserName;
        }

        /// <summary>
        /// SetLastError = true is what makes Marshal.GetLastWin32Error meaningful after a failed
        /// call; without it the ERROR_NOT_FOUND checks would see an unrelated code.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredRead(string target, uint type, uint flags, out IntPtr credential);

        [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredWrite(ref CREDENTIAL credential, uint flags);

        [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredDelete(string target, uint type, uint flags);

        /// <summary>
        /// Releases the buffer that CredRead allocates; TryRead calls it in finally, so the buffer
        /// is freed on every path once ptr is set.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CredFree")]
        private static extern void CredFree(IntPtr buffer);

        private const int ERROR_NOT_FOUND = 1168;

        /// <summary>Удаляет токен кассы. True — стёрт или его и не было (и так чисто).</summary>
        public static bool Delete(string rnm, string folder = "EvvoDex")
        {
            try
            {
                // Success, or a failure with ERROR_NOT_FOUND, both return true, since either way
                // no entry remains. Any other Win32 error, or an exception, returns false.
                return CredDelete(Target(rnm, folder), CRED_TYPE_GENERIC, 0)
                    || Marshal.GetLastWin32Error() == ERROR_NOT_FOUND;
            }
            catch { return false; }
        }

        /// <summary>
        /// Targets look like "EvvoDex/KkmApiToken/&lt;rnm&gt;"; the folder argument lets the same
        /// code reach Lite's entries under "EvvoDexLite".
        /// </summary>
        private static string Target(string rnm, string folder) => $"{folder}/KkmApiToken/{rnm}";

        /// <summary>
        /// Чтение с кодом исхода. Вызывающий обязан различать случаи:
        /// <see cref="ReadResult.NotFound"/> — записи нет,
        /// <see cref="ReadResult.Error"/> — хранилище не открылось.
        /// </summary>
        public static ReadResult TryRead(string rnm, out string? token, out string? error, string folder = "EvvoDex")
        {
            token = null;
            error = null;
            IntPtr ptr = IntPtr.Zero;
            try
            {
                if (!CredRead(Target(rnm, folder), CRED_TYPE_GENERIC, 0, out ptr))
                {
                    // The error code is read right after the failed call, before any other interop
                    // can overwrite it.
                    int err = Marshal.GetLastWin32Error();
                    if (err == ERROR_NOT_FOUND) return ReadResult.NotFound;
                    error = $"CredRead: ошибка Windows {err}";
                    return ReadResult.Error;
                }
                // The struct is copied into managed memory, but CredentialBlob still points into
                // CredRead's buffer, so the bytes must be copied out before CredFree runs in
                // finally.
                var cred = Marshal.PtrToStructure<CREDENTIAL>(ptr);
                if (cred.CredentialBlobSize == 0 || cred.CredentialBlob == IntPtr.Zero)
                    return ReadResult.NotFound; // запись есть, но пустая — токена фактически нет
                var bytes = new byte[cred.CredentialBlobSize];
                Marshal.Copy(cred.CredentialBlob, bytes, 0, bytes.Length);
                // Trimming means a blob of only spaces or line breaks also counts as NotFound,
                // just like a zero-length one.
                var t = Encoding.UTF8.GetString(bytes).Trim();
                if (t.Length == 0) return ReadResult.NotFound;
                token = t;
                return ReadResult.Found;
            }
            catch (Exception ex)
            {
                error = "CredRead: " + ex.Message;
                return ReadResult.Error;
            }
            finally
            {
                if (ptr != IntPtr.Zero) CredFree(ptr);
            }
        }

        /// <summary>Пишет токен и сверяет его чтением обратно.</summary>
        public static bool Write(string rnm, string token, out string? error)
        {
            error = null;
            var bytes = Encoding.UTF8.GetBytes(token);
            // The blob exists in unmanaged memory only for the CredWrite call, and finally frees
            // it whether the write succeeded, failed or threw.
            var blob = Marshal.AllocHGlobal(bytes.Length);
            try
            {
                Marshal.Copy(bytes, 0, blob, bytes.Length);
                // Persist = LocalMachine keeps the entry across logon sessions on this computer.
                // UserName carries the RNM.
                var cred = new CREDENTIAL
                {
                    Type = CRED_TYPE_GENERIC,
                    TargetName = Target(rnm, "EvvoDex"),
                    Comment = "Токен сервиса ККМ (модуль ККТ DORVILOR ID). Не удалять: по нему сервис узнаёт кассу.",
                    CredentialBlobSize = (uint)bytes.Length,
                    CredentialBlob = blob,
                    Persist = CRED_PERSIST_LOCAL_MACHINE,
                    UserName = rnm
                };
                if (!CredWrite(ref cred, 0))
                {
                    error = $"CredWrite: ошибка Windows {Marshal.GetLastWin32Error()}";
                    return false;
                }
            }
            catch (Exception ex)
            {
                error = "CredWrite: " + ex.Message;
                return false;
            }
            finally
            {
                Marshal.FreeHGlobal(blob);
            }
            // Сразу прочитать обратно и сверить с записанным.
            if (TryRead(rnm, out var back, out var readErr) == ReadResult.Found && back == token) return true;
            // Confirmation needs Found and an exact match with the written string. TryRead trims,
            // so a token with surrounding whitespace never matches here. readErr is set only when
            // the read hit Error, so a mismatch or NotFound gives the bare message.
            error = "запись не подтвердилась при чтении" + (readErr != null ? ": " + readErr : "");
            return false;
        }
    }
}
