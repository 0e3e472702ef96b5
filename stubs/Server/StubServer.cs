// Stand-in for the servers the programs call: the CDN (files under ROOT), the API server (getVrVersion,
// isRebel, updateMonitor) and the IP lookup (ipLocation). Every answer is computed from the request and
// the files under ROOT. Listens on 127.0.0.1 only.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;

public sealed class StubServer : IDisposable
{
    private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private readonly HttpListener listener = new HttpListener();
    private readonly object reportLock = new object();

    public string Root { get; }
    public string MainProgram { get; }
    public string Url { get; }

    public StubServer(string root, int port, string mainProgram)
    {
        Root = Path.GetFullPath(root);
        MainProgram = mainProgram;
        Url = "http://127.0.0.1:" + port;
        listener.Prefixes.Add(Url + "/");
        listener.Start();
        Task.Run(Loop);
    }

    private async Task Loop()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        HttpListenerRequest request = context.Request;
        string path = Uri.UnescapeDataString(request.Url.AbsolutePath);
        string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
        Console.WriteLine("[Server] " + request.HttpMethod + " " + path + (body.Length > 0 ? " " + body : ""));
        try
        {
            if (request.HttpMethod == "POST" && path.EndsWith("/getVrVersion")) GetVersion(context, body);
            else if (request.HttpMethod == "POST" && path.EndsWith("/isRebel")) IsRebel(context, body);
            else if (request.HttpMethod == "POST" && path.EndsWith("/updateMonitor")) Report(context, body);
            else if (request.HttpMethod == "GET" && path.EndsWith("/ipLocation")) IpLocation(context);
            else if (request.HttpMethod == "GET") ServeFile(context, path);
            else Send(context, 405, "method not allowed");
        }
        catch (Exception e)
        {
            Send(context, 500, e.Message);
        }
    }

    /// <summary>The program named by dlcCode, else the main program.</summary>
    private string Program(string body)
    {
        string dlcCode = Field(body, "dlcCode");
        return string.IsNullOrEmpty(dlcCode) ? MainProgram : dlcCode;
    }

    private static string Field(string body, string name)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        using (JsonDocument doc = JsonDocument.Parse(body))
            return doc.RootElement.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    /// <summary>"version" and "Desc" of ROOT/program/version.json, or null when it is missing.</summary>
    private (string version, string desc)? ReadVersion(string program)
    {
        string file = Path.Combine(Root, program, "version.json");
        if (!File.Exists(file)) return null;
        using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(file)))
        {
            JsonElement rootElement = doc.RootElement;
            string desc = rootElement.TryGetProperty("Desc", out JsonElement d) ? d.GetString() : "";
            return (rootElement.GetProperty("version").GetString(), desc);
        }
    }

    private void GetVersion(HttpListenerContext context, string body)
    {
        string program = Program(body);
        var info = ReadVersion(program);
        if (info == null)
        {
            SendJson(context, new { code = 404, msg = "no version for " + program });
            return;
        }
        SendJson(context, new { code = 200, msg = "ok", data = new { version = info.Value.version, softwareName = program, updateContent = info.Value.desc } });
    }

    private void IsRebel(HttpListenerContext context, string body)
    {
        string deviceId = Field(body, "deviceId");
        string regionName = Field(body, "regionName");
        string eligibleFile = Path.Combine(Root, "eligible.txt");
        string[] eligible = File.Exists(eligibleFile) ? File.ReadAllLines(eligibleFile).Select(l => l.Trim()).Where(l => l.Length > 0).ToArray() : new string[0];
        bool yes = eligible.Contains(deviceId) || (!string.IsNullOrEmpty(regionName) && eligible.Contains(regionName));
        var info = ReadVersion(Program(body));
        SendJson(context, new { code = 200, msg = "ok", data = new { isUpdate = yes ? "1" : "0", updateContent = info?.desc ?? "" } });
    }

    private void Report(HttpListenerContext context, string body)
    {
        lock (reportLock)
            File.AppendAllText(Path.Combine(Root, "reports.log"), body.Replace("\n", " ") + "\n");
        SendJson(context, new { code = 200, msg = "ok" });
    }

    /// <summary>Looks the caller's address up in ROOT/ip.txt: lines "ADDRESS PROVINCE CITY REGION".</summary>
    private void IpLocation(HttpListenerContext context)
    {
        string address = context.Request.RemoteEndPoint.Address.ToString();
        string ipFile = Path.Combine(Root, "ip.txt");
        string[] match = (File.Exists(ipFile) ? File.ReadAllLines(ipFile) : new string[0])
            .Select(l => l.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
            .FirstOrDefault(p => p.Length >= 4 && p[0] == address);
        if (match == null)
        {
            Send(context, 404, "unknown address " + address);
            return;
        }
        SendJson(context, new { ip = match[0], province = match[1], city = match[2], region = match[3] });
    }

    private void ServeFile(HttpListenerContext context, string path)
    {
        string file = Path.GetFullPath(Path.Combine(Root, path.TrimStart('/')));
        if (!file.StartsWith(Root + Path.DirectorySeparatorChar) || !File.Exists(file))
        {
            Send(context, 404, "not found");
            return;
        }
        Send(context, 200, File.ReadAllBytes(file));
    }

    private static void SendJson(HttpListenerContext context, object value)
    {
        context.Response.ContentType = "application/json";
        Send(context, 200, JsonSerializer.Serialize(value, Json));
    }

    private static void Send(HttpListenerContext context, int status, string text)
    {
        Send(context, status, Encoding.UTF8.GetBytes(text));
    }

    private static void Send(HttpListenerContext context, int status, byte[] bytes)
    {
        context.Response.StatusCode = status;
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }

    public void Dispose()
    {
        listener.Close();
    }
}
