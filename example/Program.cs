// The host's part, as a Unity scene holding the component would do it
using GADgetClientDLL;
using UnityEngine;

// Refresh and ImpThreshold go into every ad response; Start returns at its first await and serves
// in the background.
var server = new AdServer { Refresh = 2, ImpThreshold = 50 };
server.Start();
// Must point at the server before the player loop starts the component.
GADgetClient.m_base_address = server.Address;
// Looks along +z from the origin, so the target at z 10 is in view and the one at -10 is behind.
Camera.main = new Camera();

GameObject Target(string name, float z)
{
    var target = new GameObject(name);
    target.AddComponent<MeshRenderer>().bounds = new Bounds(new Vector3(0, 0, z), new Vector3(4, 1, 0));
    return target;
}
GameObject[] targets = [Target("target in view", 10), Target("target behind the camera", -10)];
Material[] defaults = [new Material(), new Material()];

var host = new GameObject("GADget");
var client = host.AddComponent<GADgetClient>();
client.m_app = "example";
client.m_invDesc = "billboard";
client.m_devKey = "example-key";
client.m_adType = GADgetClient.AD_TYPE.BANNER;
client.m_adSize = GADgetClient.AD_SIZE.X512_Y100;
client.m_TargetMaterial = targets;
client.m_default_materials = defaults;

PlayerLoop.Run(4);
Console.WriteLine("host: pause, then resume");
host.SendMessage("OnApplicationPause", true);
host.SendMessage("OnApplicationPause", false);
PlayerLoop.Run(1);

foreach (var target in targets)
{
    var material = target.GetComponent<MeshRenderer>().material;
    // Default materials carry no texture, so a texture here means an ad was shown.
    Console.WriteLine(target.name + " shows " + (material.mainTexture is Texture ad
        ? $"the ad, {ad.width}x{ad.height}" : "default material " + Array.IndexOf(defaults, material)));
}
server.Stop();
