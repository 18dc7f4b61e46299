#nullable enable

using System;
using System.IO;
using System.Linq;
using TalveLor.Core.Persistence;

namespace TalveLor.Core.Bench.Ranking
{
    /// <summary>
    /// 이 설치를 가리키는 조각. 처음 한 번 만들어 파일에 두고, 그 뒤로는 파일에서 다시 읽는다.
    /// </summary>
    public static class InstallId
    {
        private const string FileName = "install-id.txt";

        private static readonly object Lock = new();
        private static string? _cached;

        /// <summary>없으면 새로 만든다. 만들지 못해도 호출부를 깨뜨리지 않고 빈 문자열을 낸다.</summary>
        public static string Value
        {
            get
            {
                // This fast path reads without the lock. The lock below makes sure only one caller
                // creates the file.
                if (_cached is not null) return _cached;
                lock (Lock)
                    return _cached ??= LoadOrCreate(Path.Combine(Core.Paths.DataRoot, FileName));
            }
        }

        internal static string LoadOrCreate(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    var id = Normalize(File.ReadAllText(path));
                    // An empty or malformed file is replaced by a fresh id.
                    if (id.Length > 0) return id;   // 깨졌으면 새로 만든다
                }
                // The "N" format is 32 lowercase hex digits with no dashes, so it passes Normalize
                // when read back.
                var fresh = Guid.NewGuid().ToString("N");
                AtomicFile.WriteAllText(path, fresh);
                return fresh;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                // An empty result is cached by Value like any other, so creation is not retried
                // until Forget.
                return "";   // 못 만들면 빈 문자열
            }
        }

        /// <summary>
        /// 앞뒤 공백만 걷어 내고, 32자리 소문자 16진수일 때만 그대로 낸다. 아니면 빈 문자열.
        /// </summary>
        internal static string Normalize(string? raw)
        {
            var t = (raw ?? "").Trim();
            // Uppercase hex is rejected, so an id written by hand in capitals is treated as broken
            // and replaced.
            return t.Length == 32 && t.All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f')) ? t : "";
        }

        /// <summary>값이 제 모습인지 본다 — Normalize 와 같은 말.</summary>
        public static bool Looks(string? id) => Normalize(id).Length == 32;

        /// <summary>검증·테스트용. 캐시를 비운다.</summary>
        internal static void Forget() { lock (Lock) _cached = null; }
    }
}
