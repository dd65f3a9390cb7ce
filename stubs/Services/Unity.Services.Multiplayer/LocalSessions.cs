// Stands in for Unity Multiplayer Services and Relay: sessions kept as files under the services folder, found by code from any process on this machine.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Unity.Networking.Transport;
using Unity.Networking.Transport.Relay;
using Unity.Services.Core;

namespace Unity.Services.Multiplayer
{
    /// <summary>
    /// A session is sessions/&lt;CODE&gt;.json under the services folder. The host's Relay
    /// allocation is a free UDP port on 127.0.0.1, which the record names for joiners. Every
    /// member is recorded with its process, so a member or host whose process has ended no longer
    /// counts; a closed session's record stays an hour, so its code reads as closed, not unknown.
    /// </summary>
    internal sealed class LocalSessions : IMultiplayerService
    {
        /// <summary>No vowels, no 0/O or 1/I: a code never spells a word.</summary>
        internal const string CodeCharacters = "BCDFGHJKLMNPQRSTVWXZ23456789";
        internal const int CodeLength = 6;

        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { IncludeFields = true };
        private static readonly string ThisProcess = ProcessTag(Process.GetCurrentProcess());

        public async Task<IHostSession> CreateSessionAsync(SessionOptions options)
        {
            int port = options.RelayNetwork ? FreeLoopbackPort() : 0;
            var member = new SessionMember { Member = Guid.NewGuid().ToString("N"), Process = ThisProcess };
            // The session lives in a JSON file under this machine's services folder, guarded by
            // its lock file, so only processes on this machine can find or join it, whereas
            // Unity's service keeps sessions on its servers.
            var record = ServicesFolder.Locked(Folder, () =>
            {
                ClearOld();
                string code;
                do code = RandomNumberGenerator.GetString(CodeCharacters, CodeLength);
                while (File.Exists(PathOf(code)));

                var made = new SessionRecord
                {
                    Code = code, HostProcess = ThisProcess, Port = port,
                    Relay = options.RelayNetwork, MaxPlayers = options.MaxPlayers, Members = { member },
                };
                Write(made);
                return made;
            });

            var session = new LocalSession(record.Code, member.Member, true, options.NetworkHandler);
            if (record.Relay && options.NetworkHandler != null)
            {
                try
                {
                    await options.NetworkHandler.StartAsync(new NetworkConfiguration(NetworkType.Relay, NetworkRole.Host,
                        new RelayServerData(NetworkEndpoint.LoopbackIpv4.WithPort((ushort)port), true)));
                }
                catch
                {
                    Close(record.Code);
                    throw;
                }
            }
            return session;
        }

        public async Task<ISession> JoinSessionByCodeAsync(string sessionCode, JoinSessionOptions options = null)
        {
            string code = Normalize(sessionCode);
            var member = new SessionMember { Member = Guid.NewGuid().ToString("N"), Process = ThisProcess };
            var record = ServicesFolder.Locked(Folder, () =>
            {
                var found = Read(code);
                if (found == null)
                    throw new SessionException("the session with join code " + code + " was not found", SessionError.SessionNotFound);
                if (found.Closed)
                    throw new SessionException("the session " + code + " was closed by its host", SessionError.SessionDeleted);
                if (!Alive(found.HostProcess))
                    throw new SessionException("the session " + code + " is closed: its host has gone", SessionError.SessionDeleted);

                found.Members.RemoveAll(m => !Alive(m.Process));
                if (found.Members.Count >= found.MaxPlayers)
                {
                    throw new SessionException($"the session {code} is full ({found.Members.Count} of {found.MaxPlayers} players)",
                        SessionError.SessionFull);
                }

                found.Members.Add(member);
                Write(found);
                return found;
            });

            var handler = options?.NetworkHandler;
            var session = new LocalSession(record.Code, member.Member, false, handler);
            if (record.Relay && handler != null)
            {
                try
                {
                    // A joiner connects straight to the host's loopback port named in the record,
                    // rather than through a relay server with a join allocation as Unity Relay
                    // does.
                    await handler.StartAsync(new NetworkConfiguration(NetworkType.Relay, NetworkRole.Client,
                        new RelayServerData(NetworkEndpoint.LoopbackIpv4.WithPort((ushort)record.Port), false)));
                }
                catch
                {
                    RemoveMember(code, member.Member);
                    throw;
                }
            }
            return session;
        }

        private static string Normalize(string code)
        {
            code = code?.Trim().ToUpperInvariant();
            if (string.IsNullOrEmpty(code))
                throw new SessionException("no join code was given", SessionError.InvalidJoinCode);
            foreach (char c in code)
            {
                if (CodeCharacters.IndexOf(c) < 0)
                {
                    throw new SessionException("'" + code + "' has an invalid character '" + c + "'; join codes use only "
                        + CodeCharacters, SessionError.InvalidJoinCode);
                }
            }
            if (code.Length != CodeLength)
            {
                throw new SessionException("'" + code + "' is an invalid join code: a join code has " + CodeLength
                    + " characters", SessionError.InvalidJoinCode);
            }
            return code;
        }

        /// <summary>Mark the session closed: joiners are refused from now on.</summary>
        internal static void Close(string code)
        {
            ServicesFolder.Locked(Folder, () =>
            {
                var record = Read(code);
                if (record != null && !record.Closed)
                {
                    record.Closed = true;
                    Write(record);
                }
                return true;
            });
        }

        internal static void RemoveMember(string code, string member)
        {
            ServicesFolder.Locked(Folder, () =>
            {
                var record = Read(code);
                if (record != null && record.Members.RemoveAll(m => m.Member == member) > 0) Write(record);
                return true;
            });
        }

        /// <summary>Delete records closed (or orphaned by their host) more than an hour ago. Called under the lock.</summary>
        private static void ClearOld()
        {
            foreach (string file in Directory.GetFiles(Folder, "*.json"))
            {
                if (File.GetLastWriteTimeUtc(file) > DateTime.UtcNow.AddHours(-1)) continue;
                var record = Read(Path.GetFileNameWithoutExtension(file));
                if (record == null || record.Closed || !Alive(record.HostProcess)) File.Delete(file);
            }
        }

        private static string Folder => ServicesFolder.Folder("sessions");

        private static string PathOf(string code) => Path.Combine(Folder, code + ".json");

        private static SessionRecord Read(string code)
        {
            try
            {
                return JsonSerializer.Deserialize<SessionRecord>(File.ReadAllText(PathOf(code)), Json);
            }
            catch (FileNotFoundException) { return null; }
            catch (JsonException) { return null; }
        }

        private static void Write(SessionRecord record)
        {
            string path = PathOf(record.Code);
            File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(record, Json));
            File.Move(path + ".tmp", path, true);
        }

        private static int FreeLoopbackPort()
        {
            using var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            probe.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            return ((IPEndPoint)probe.LocalEndPoint).Port;
        }

        /// <summary>A process's id with its start time, so a reused id is not taken for the same process.</summary>
        private static string ProcessTag(Process process) =>
            process.Id + "@" + process.StartTime.ToUniversalTime().Ticks;

        private static bool Alive(string tag)
        {
            if (tag == ThisProcess) return true;
            int at = tag?.IndexOf('@') ?? -1;
            if (at < 0 || !int.TryParse(tag.AsSpan(0, at), out int id)
                || !long.TryParse(tag.AsSpan(at + 1), out long started)) return false;
            try
            {
                using var process = Process.GetProcessById(id);
                // Start times read from another process can differ by a few milliseconds.
                return !process.HasExited
                    && Math.Abs(process.StartTime.ToUniversalTime().Ticks - started) < TimeSpan.TicksPerSecond;
            }
            catch (ArgumentException) { return false; }
            catch (InvalidOperationException) { return false; }
            catch (System.ComponentModel.Win32Exception) { return false; }
        }

        private sealed class SessionRecord
        {
            public string Code;
            public string HostProcess;
            public int Port;
            public bool Relay;
            public int MaxPlayers;
            public bool Closed;
            public List<SessionMember> Members = new List<SessionMember>();
        }

        private sealed class SessionMember
        {
            public string Member;
            public string Process;
        }
    }
}
