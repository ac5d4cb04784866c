/*
 * Runs GADgetClient in the stub player loop against a fresh AdServer on a free local port for each
 * test, with the constructor pointing the client's static base address there and resetting the
 * shared camera and reachability. Play fills the component's fields right after adding it, before
 * the next RunUntil frame calls its Start. Dispose drops the client from the static behaviour
 * list, so later tests don't keep stepping it, and closes the listener. This shared static state
 * is also why the tests run one at a time.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GADgetClientDLL.Tests;
public sealed class GADgetClientTests : IDisposable
{
    private readonly AdServer m_server = new AdServer { Refresh = 60 };
    private readonly GameObject m_host = new GameObject("host");
    private readonly Material[] m_defaults = { new Material(), new Material() };
    private GADgetClient m_client;

    public GADgetClientTests()
    {
        m_server.Start();
        GADgetClient.m_base_address = m_server.Address;
        Camera.main = new Camera();
        Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
    }

    public void Dispose()
    {
        PlayerLoop.Remove(m_client);
        m_server.Stop();
    }

    /// <summary>
    /// A flat 4 by 4 box centred at (x, 0, z); with the default 60 degree camera and z 10 it spans
    /// viewport x 0.40 to 0.60, so it is fully in view.
    /// </summary>
    private static GameObject Target(float z, float x = 0)
    {
        GameObject target = new GameObject("target");
        target.AddComponent<MeshRenderer>().bounds = new Bounds(new Vector3(x, 0, z), new Vector3(4, 4, 0));
        return target;
    }

    /// <summary>
    /// Null while the renderer has no material and for the default materials, which carry no
    /// texture.
    /// </summary>
    private static Texture Shown(GameObject target) => target.GetComponent<MeshRenderer>().material?.mainTexture;

    private void Play(params GameObject[] targets)
    {
        m_client = m_host.AddComponent<GADgetClient>();
        m_client.m_app = "app";
        m_client.m_invDesc = "inv";
        m_client.m_devKey = "key";
        m_client.m_adSize = GADgetClient.AD_SIZE.X512_Y150;
        m_client.m_TargetMaterial = targets;
        m_client.m_default_materials = m_defaults;
    }

    [Fact]
    public void ViewCheckCountsTheShareOfTheTargetInTheMainCamerasView()
    {
        Camera.main = new Camera { fieldOfView = 90, aspect = 1 };
        Viewavaility viewavaility = new Viewavaility();
        // The view spans x -10 to 10 at z 10
        GameObject halfInView = Target(10, 10);

        // Half the box is in view: x 8 to 12 maps to viewport 0.9 to 1.1, so 50 percent passes at
        // 40 and fails at 60.
        viewavaility.GetparamLevel(40);
        Assert.True(viewavaility.ISViewCheck(halfInView));
        Assert.False(viewavaility.ISViewCheck(Target(-10)));

        viewavaility.GetparamLevel(60);
        Assert.False(viewavaility.ISViewCheck(halfInView));

        viewavaility.GetparamLevel(0);
        Camera.main = null;
        Assert.False(viewavaility.ISViewCheck(halfInView));
    }

    [Fact]
    public void ShowsTheAdOfTheConfiguredSizeOnEachTarget()
    {
        // The null entry must be skipped; the target behind the camera still gets the ad.
        GameObject[] targets = { Target(10), null, Target(-10) };
        Play(targets);

        Assert.True(PlayerLoop.RunUntil(() => Shown(targets[0]) != null && Shown(targets[2]) != null, 5));
        // The stub Texture2D reads its size from the PNG header of the served file
        // ads/512x150.png.
        Assert.All(new[] { targets[0], targets[2] }, t => Assert.Equal((512, 150), (Shown(t).width, Shown(t).height)));
        var query = m_server.AdRequests.Single();
        Assert.Equal("app inv key banner 512x150", string.Join(" ", query["app"], query["inv_desc"], query["key"], query["type"], query["size"]));
    }

    [Fact]
    public void RefreshesWithinTheRandomDelay()
    {
        m_server.Refresh = 0;
        Play(Target(10));
        Assert.True(PlayerLoop.RunUntil(() => m_server.Impressions.Count == 2, 3));

        Camera.main = null;
        // With no main camera ISViewCheck fails, and the test expects further requests but no new
        // impression.
        Assert.True(PlayerLoop.RunUntil(() => m_server.AdRequests.Count == 4, 7));
        Assert.NotEmpty(m_server.AdRequests.Last()["adid"]);
        Assert.Equal(2, m_server.Impressions.Count);
    }

    [Theory]
    [InlineData(10, 50, true)]
    [InlineData(-10, 50, false)]
    [InlineData(10, 0, false)]
    public void ReportsAnImpressionWhenATargetIsViewed(float z, int impThreshold, bool reported)
    {
        m_server.ImpThreshold = impThreshold;
        GameObject target = Target(z);
        Play(target);

        // The result is not checked, so the negative cases wait the full two seconds before
        // asserting.
        PlayerLoop.RunUntil(() => Shown(target) != null && m_server.Impressions.Count == 2, 2);
        Assert.NotNull(Shown(target));
        // Sorted, since the two impression requests may arrive in either order.
        Assert.Equal(reported ? new[] { "imp/512x150", "imp_gadget/512x150" } : new string[0], m_server.Impressions.Order(StringComparer.Ordinal));
    }

    [Fact]
    public void ShowsTheDefaultMaterialOfTheConfiguredSizeWhenOffline()
    {
        Application.internetReachability = NetworkReachability.NotReachable;
        GameObject target = Target(10);
        Play(target);

        PlayerLoop.Run(0.5f);
        Assert.Same(m_defaults[1], target.GetComponent<MeshRenderer>().material);
        Assert.Empty(m_server.AdRequests);
    }

    [Fact]
    public void RequestsAtOnceOnResumeAndNotOnPause()
    {
        GameObject target = Target(10);
        Play(target);
        Assert.True(PlayerLoop.RunUntil(() => Shown(target) != null, 5));

        m_host.SendMessage("OnApplicationPause", true);
        PlayerLoop.Run(0.5f);
        // Refresh is 60 here, so half a second after pausing there must still be only the first
        // request.
        Assert.Single(m_server.AdRequests);

        m_host.SendMessage("OnApplicationPause", false);
        Assert.True(PlayerLoop.RunUntil(() => m_server.AdRequests.Count == 2, 1));
    }
}
