/*
 * Finds printers on private IPv4 networks by sending a GET to /info on every host of each active
 * interface's /24, plus an optional manual address, and keeping those whose JSON reply has both
 * upload and control URL fields. Discover builds the candidate set and shares one HttpClient
 * across up to 32 concurrent probes. Each probe goes through Request, which refuses non-private
 * hosts and malformed paths before sending, caps the reply at 2 MiB and returns a detached JSON
 * root.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
namespace DorlaLix.Core;
public static class LanDiscovery
{
 public static bool Private(string host)=>IPAddress.TryParse(host,out var a)&&a.AddressFamily==AddressFamily.InterNetwork&&(a.GetAddressBytes()[0]==10||(a.GetAddressBytes()[0]==172&&a.GetAddressBytes()[1]>=16&&a.GetAddressBytes()[1]<=31)||(a.GetAddressBytes()[0]==192&&a.GetAddressBytes()[1]==168));
 /// <summary>
 /// Proxies are bypassed and redirect replies are not followed, so each request goes straight to
 /// the address that was checked.
 /// </summary>
 internal static HttpClient Client()=>new(new HttpClientHandler{AllowAutoRedirect=false,UseProxy=false}){Timeout=TimeSpan.FromSeconds(10)};
 internal static async Task<JsonElement> Request(HttpClient client,string ip,string path,HttpMethod method,CancellationToken ct)
 {
  if(!Private(ip)||!path.StartsWith('/')||path.StartsWith("//"))throw new InvalidOperationException("Nur lokale Druckeradressen erlaubt.");
  using var req=new HttpRequestMessage(method,new Uri("http://"+ip+":18910"+path));
  if(method==HttpMethod.Post)req.Content=new ByteArrayContent(new[]{(byte)' '});
  using var res=await client.SendAsync(req,HttpCompletionOption.ResponseHeadersRead,ct);
  res.EnsureSuccessStatusCode();
  using var stream=await res.Content.ReadAsStreamAsync(ct);
  using var ms=new MemoryStream();
  var buf=new byte[8192];int n;
  // Bytes are counted while copying, so an oversized reply fails as soon as it would pass 2 MiB
  // rather than after being fully buffered.
  while((n=await stream.ReadAsync(buf.AsMemory(),ct))>0){if(ms.Length+n>2*1024*1024)throw new InvalidDataException("Geräteantwort zu groß.");ms.Write(buf,0,n);}
  // Clone detaches the root from the disposed document so callers can still read it.
  using var doc=JsonDocument.Parse(ms.ToArray());return doc.RootElement.Clone();
 }
 public static async Task<LanPrinter[]> Discover(string manual,CancellationToken ct=default)
 {
  HashSet<string> candidates=new();if(!string.IsNullOrWhiteSpace(manual)){if(!Private(manual))throw new ArgumentException("Private IPv4-Adresse erforderlich.");candidates.Add(manual);}
  foreach(var nic in NetworkInterface.GetAllNetworkInterfaces().Where(n=>n.OperationalStatus==OperationalStatus.Up))
   foreach(var u in nic.GetIPProperties().UnicastAddresses)if(Private(u.Address.ToString())){var b=u.Address.GetAddressBytes();for(int i=1;i<255;i++)candidates.Add($"{b[0]}.{b[1]}.{b[2]}.{i}");}
  using var client=Client();var found=new ConcurrentBag<LanPrinter>();
  // Each probe gets 850 ms; failures, that timeout included, are swallowed only while the outer
  // token is live, so real cancellation propagates.
  await Parallel.ForEachAsync(candidates,new ParallelOptions{MaxDegreeOfParallelism=32,CancellationToken=ct},async(ip,token)=>{try{using var timeout=CancellationTokenSource.CreateLinkedTokenSource(token);timeout.CancelAfter(850);var info=await Request(client,ip,"/info",HttpMethod.Get,timeout.Token);if(info.TryGetProperty("fileUploadurl",out _)&&info.TryGetProperty("ctrlInfoUrl",out _))found.Add(new LanPrinter(ip,info.TryGetProperty("modelName",out var m)?m.ToString():info.TryGetProperty("model",out m)?m.ToString():"Anycubic"));}catch(Exception) when(!token.IsCancellationRequested){}});
  return found.OrderBy(p=>p.Ip).ToArray();
 }
}
