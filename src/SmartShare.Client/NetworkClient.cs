/*
 * Finds a SmartShare server on the local network and exchanges one JSON request with it. Discovery
 * broadcasts a UDP ping on port 19850 and returns the IP of the first server whose pong matches,
 * or null. That IP string can be passed to SendLocalRequestAsync, which sends one JSON line over
 * TCP port 19851 and parses one JSON line back.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace SmartShare.Client
{
    public static class NetworkClient
    {
        public static async Task<string?> DiscoverLocalServerAsync(string? targetServerId = null, int timeoutMs = 2000)
        {
            try {
                using var udpClient = new UdpClient();
                udpClient.EnableBroadcast = true;
                byte[] message = Encoding.UTF8.GetBytes("SMARTSHARE_DISCOVERY_PING");
                string? address = Environment.GetEnvironmentVariable("SMARTSHARE_DISCOVERY_ADDRESS");
                // An environment variable can replace the broadcast address with a specific one.
                // If that value does not parse, the exception is caught and null is returned.
                IPEndPoint endPoint = new IPEndPoint(address != null ? IPAddress.Parse(address) : IPAddress.Broadcast, 19850);
                await udpClient.SendAsync(message, message.Length, endPoint);
                // Every answer until the time is up: another server's may come first
                var deadline = Task.Delay(timeoutMs);
                // Each pass races one receive against the same deadline, so the total wait stays
                // within timeoutMs however many replies arrive. A rejected reply starts a fresh
                // receive.
                for (var receiveTask = udpClient.ReceiveAsync(); await Task.WhenAny(receiveTask, deadline) == receiveTask; receiveTask = udpClient.ReceiveAsync()) {
                    var result = receiveTask.Result;
                    string pong = Encoding.UTF8.GetString(result.Buffer);
                    if (pong.StartsWith("SMARTSHARE_DISCOVERY_PONG:")) {
                        // For example, "SMARTSHARE_DISCOVERY_PONG: abc " yields the id "abc".
                        string pongServerId = pong.Substring("SMARTSHARE_DISCOVERY_PONG:".Length).Trim();
                        // A null or empty target accepts the first valid pong.
                        if (string.IsNullOrEmpty(targetServerId) || pongServerId == targetServerId) {
                            return result.RemoteEndPoint.Address.ToString();
                        }
                    }
                }
            } catch { }
            return null;
        }

        public static async Task<JsonElement> SendLocalRequestAsync(string ip, object payload)
        {
            try {
                using var client = new TcpClient();
                await client.ConnectAsync(ip, 19851);
                using var stream = client.GetStream();
                using var writer = new StreamWriter(stream, Encoding.UTF8) { AutoFlush = true };
                using var reader = new StreamReader(stream, Encoding.UTF8);
                string payloadJson = JsonSerializer.Serialize(payload);
                await writer.WriteLineAsync(payloadJson);
                // Only one line is read, so the server must answer with single-line JSON.
                string? responseJson = await reader.ReadLineAsync();
                if (!string.IsNullOrEmpty(responseJson)) {
                    return JsonSerializer.Deserialize<JsonElement>(responseJson);
                }
            } catch (Exception ex) {
                Console.WriteLine("TCP Error: " + ex.Message);
            }
            // On an empty reply or any error, the default element has ValueKind Undefined, which
            // callers can check.
            return default;
        }
    }
}
