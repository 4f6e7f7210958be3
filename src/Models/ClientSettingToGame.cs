/*
 * Serves a snapshot of five game-related settings to whichever process connects to a named pipe.
 * SendSettingToGameTask loops forever: each pass creates a fresh pipe instance, waits for one
 * client, writes a 4-byte length followed by camelCase UTF-8 JSON, waits for the client to read
 * it, and disposes the instance. Settings are read from App.ProgramSettings when a client
 * connects, so each client gets the values current at that moment.
 */
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Ra3.IxtaTo.Client.Models
{
    public class ClientSettingToGame
    {
        public const string PipeName = "ClientSetting.Pipe.RA3IxtaTo";

        /// <summary>
        /// camelCase turns the payload keys into showHpBar, doubleRelay, connectToDebugServer and
        /// so on.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new() {  PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

        internal static byte[] ToJsonBytes<T>(T obj) => Encoding.UTF8.GetBytes(JsonSerializer.Serialize(obj, JsonOptions));
        public static async Task SendSettingToGameTask()
        {
            while (true)
            {
                PipeSecurity pipeSecurity = new();
                // Everyone gets read/write so a process running under another account can connect;
                // the current user's owner SID also gets full control when it is available.
                pipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
                var owner = WindowsIdentity.GetCurrent().Owner;
                if (owner != null)
                {
                    pipeSecurity.AddAccessRule(new PipeAccessRule(owner, PipeAccessRights.FullControl, AccessControlType.Allow));
                }

                // Message mode keeps the length prefix and the JSON body as two separate messages,
                // one per write below.
                var server = NamedPipeServerStreamAcl.Create(
                    PipeName,
                    PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Message,
                    PipeOptions.Asynchronous,
                    inBufferSize: 0,
                    outBufferSize: 0,
                    pipeSecurity,
                    HandleInheritability.None,
                    (PipeAccessRights)0
                );

                try
                {
                    await server.WaitForConnectionAsync();

                    var setting = App.ProgramSettings;

                    var settingBytes = ToJsonBytes(new
                        {
                            ShowHpBar = setting.ShowHpBar,
                            DoubleRelay = setting.DoubleRelay,
                            ConnectToDebugServer = setting.ConnectToDebugServer,
                            LoadOldMaps = setting.LoadOldMaps,
                            ConnectToCncOnline = setting.ConnectToCncOnline
                        });
                    // BitConverter uses machine byte order, little-endian on x86/x64 Windows, so a
                    // 120-byte body is preceded by the bytes 78 00 00 00.
                    await server.WriteAsync(System.BitConverter.GetBytes(settingBytes.Length));
                    await server.WriteAsync(settingBytes);

                    // Blocks until the client has read everything, so disposing does not cut off
                    // unread data.
                    server.WaitForPipeDrain();
                    server.Dispose();
                }
                catch
                {
                    // Any failure, such as a client closing mid-write, only disposes this
                    // instance; the loop then creates a new one.
                    server.Dispose();
                }
            }
        }

    }
}
