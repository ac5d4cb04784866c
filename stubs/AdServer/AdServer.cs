// A plain stand-in for the ad service on 127.0.0.1: answers GADgetClient, records its ad requests and impressions.
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;

public class AdServer
{
    private readonly HttpListener m_listener = new HttpListener();
    public readonly string Address;
    public int Refresh = 2, ImpThreshold = 50;
    public readonly ConcurrentQueue<NameValueCollection> AdRequests = new();
    public readonly ConcurrentQueue<string> Impressions = new();

    public AdServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        m_listener.Prefixes.Add(Address);
    }

    public async void Start()
    {
        m_listener.Start();
        try
        {
            while (true) Answer(await m_listener.GetContextAsync());
        }
        catch when (!m_listener.IsListening) { }
    }

    public void Stop() => m_listener.Close();

    private void Answer(HttpListenerContext context)
    {
        var path = context.Request.Url.AbsolutePath.Trim('/').Split('/');
        var size = context.Request.QueryString["size"];
        var file = Path.Combine(AppContext.BaseDirectory, "ads", path[^1]);
        byte[] body = null;
        if (path[0] == "adreqv2")
        {
            AdRequests.Enqueue(context.Request.QueryString);
            body = Encoding.UTF8.GetBytes($"{{\"ad_url\":\"{Address}ads/{size}.png\",\"imp_url\":\"{Address}imp/{size}\","
                + $"\"imp_url_gadget\":\"{Address}imp_gadget/{size}\",\"refresh\":\"{Refresh}\",\"imp_threshold\":\"{ImpThreshold}\"}}");
        }
        else if (path[0] == "ads" && File.Exists(file))
        {
            body = File.ReadAllBytes(file);
        }
        else if (path[0] == "imp" || path[0] == "imp_gadget")
        {
            Impressions.Enqueue(string.Join("/", path));
            body = [];
        }
        context.Response.StatusCode = body == null ? 404 : 200;
        context.Response.Close(body ?? [], false);
    }
}
