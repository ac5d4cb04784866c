/*
 * Shows default materials on target objects and then polls an ad server in a loop, putting each
 * downloaded image on their MeshRenderers. CreateAD must run first: InitUrl builds the request URL
 * and creates the RefreshLoop enumerator that CreateAD then starts. Each poll parses the reply
 * into m_onnuri, resets m_refresh_delay and m_imp_threshold, and starts an image download. After a
 * texture is applied, ChkViewAvaility may send both impression URLs. The request URL gets whatever
 * m_adid holds when the poll runs, so polls before the identifier callback send it empty.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using System.Text.RegularExpressions;

namespace GADgetClientDLL
{
    public class GADgetClient : MonoBehaviour
    {

        /// <summary>
        /// Prefix shared by every Debug.Log line of this class.
        /// </summary>
        private static string TAG = "GADgetClient: ";
        /// <summary>
        /// Static, so it is shared by every instance; InitUrl reads it only once, when the URL is
        /// built.
        /// </summary>
        public static string m_base_address = "http://adserver.example/";

        public enum AD_TYPE
        {
            BANNER, SOUND, VIDEO, OBJECT
        }
        public enum AD_SIZE
        {
            X512_Y100, X512_Y150
        }


        public AD_TYPE m_adType = AD_TYPE.BANNER;
        public AD_SIZE m_adSize = AD_SIZE.X512_Y100;
        public string m_devKey = "";
        public string m_app = "";
        public string m_invDesc = "";
        /// <summary>
        /// Seconds between polls; replaced by GetFromJson after each parsed reply.
        /// </summary>
        public float m_refresh_delay = 5;

        public GameObject[] m_TargetMaterial;

        private string m_adid = "";

        /// <summary>
        /// Width of the random spread added to the server's refresh value, e.g. refresh "10" gives
        /// a delay between 10 and 12 seconds.
        /// </summary>
        private float m_refresh_delay_range = 2.0f;

        /// <summary>
        /// Indexed by (int)m_adType, so the order must match AD_TYPE; AD_SIZES likewise matches
        /// AD_SIZE.
        /// </summary>
        private string[] AD_TYPES = new string[] { "banner", "sound", "video", "object" };
        private string[] AD_SIZES = new string[] { "512x100", "512x150" };

        private string m_requestUrl = "";

        public Material[] m_default_materials;

        /// <summary>
        /// Zero turns off the visibility check and the impression reports; GetFromJson replaces it
        /// with the server's imp_threshold.
        /// </summary>
        private int m_imp_threshold = 1;
        private bool m_viewAvilityFlag = false;

        /// <summary>
        /// Every field holds raw text from ValueFromKey, including refresh, which is converted to a
        /// number only in GetFromJson.
        /// </summary>
        public class Onnuri
        {
            public string imp_url = "";
            public string ad_url = "";
            public string refresh = "";
            public string imp_url_gadget = "";
        }
        Onnuri m_onnuri = new Onnuri();

        Viewavaility m_viewAvility = new Viewavaility();

        // Initialize the script, instantiate the refreshLoop_coroutine
        private void Start()
        {
            CreateAD();
        }
        /// <summary>
        /// Runs after each applied texture, so every successful refresh can report impressions
        /// again; one target passing ISViewCheck is enough to send both reports.
        /// </summary>
        private void ChkViewAvaility ()
        {
            if (m_imp_threshold.Equals (0)) {
                return;
            }
            m_viewAvility.GetparamLevel(m_imp_threshold);
            int targetCount = 0;
            // Reset so a flag from an earlier refresh cannot trigger a report.
            m_viewAvilityFlag = false;
            if (m_TargetMaterial != null)
            {
                foreach (GameObject target in m_TargetMaterial)
                {
                    if (target == null)
                    {
                        continue;
                    }
                    if (m_viewAvility.ISViewCheck(target))
                    {
                        targetCount++;
                        if(targetCount >0 )m_viewAvilityFlag = true;
                    }
                }
            }
            if (m_viewAvilityFlag)
            {
            SendRenderComplete();
            }

            Debug.Log(TAG + "true count=" + targetCount + "/" +m_TargetMaterial.Length+",view result="+m_viewAvilityFlag +",threshold="+m_imp_threshold );
        }
        // A coroutine to request an image and load it to the target material
        private IEnumerator WaitForRequest(string url)
        {
            // The download is awaited inside this coroutine, so RefreshLoop goes on to its delay
            // without waiting for the image.
            WWW www = new WWW(url);
            yield return www;
            Texture2D texture = www.texture;
            if (m_TargetMaterial != null && texture != null)
            {
                foreach (GameObject target in m_TargetMaterial)
                {
                    if (target == null)
                    {
                        continue;
                    }
                    // Comparing first skips reassigning a texture that is already set.
                    if (target.GetComponent<MeshRenderer>().material.mainTexture != texture)
                    {
                        target.GetComponent<MeshRenderer>().material.mainTexture = texture;
                    }
                }

                // view availability 
                ChkViewAvaility();
            }
        }

        // Attempt to render a default material if the ad service is unreachable
        private void RenderDefaultMaterial()
        {
            if (m_TargetMaterial != null && m_default_materials != null)
            {
                foreach (GameObject target in m_TargetMaterial)
                {
                    if (target == null)
                    {
                        continue;
                    }
                    // The material is chosen by ad size: X512_Y100 uses element 0 and X512_Y150
                    // uses element 1.
                    if (target.GetComponent<MeshRenderer>().material != m_default_materials[(int)m_adSize])
                    {
                        target.GetComponent<MeshRenderer>().material = m_default_materials[(int)m_adSize];
                    }
                }
            }
        }

        // Use the device's advertising identifier to identify a visitor, transmit the Id in the request
        void GetAdvertisingIDAync()
        {
            Application.RequestAdvertisingIdentifierAsync(
                (string advertisingId, bool trackingEnabled, string error) =>
                {
                    // Set later, from the callback; until then requests carry an empty adid.
                    m_adid = advertisingId;
                    Debug.Log(TAG + "advertisingId " + m_adid + " " + trackingEnabled + " " + error);
                }
            );
        }

        // Start the ad request coroutine
        private void GetAD(string url)
        {
            try
            {
                StartCoroutine(WaitForRequest(url));
            }
            catch (Exception e)
            {
                Debug.Log(TAG + "GetAD=" + e);
            }
        }

        // Check the network connection
        bool ChkNetwork()
        {
            Debug.Log(TAG + "network state=" + Application.internetReachability);

            // Only NotReachable counts as offline; any other reachability state lets the poll go
            // ahead.
            if (Application.internetReachability.Equals(NetworkReachability.NotReachable))
            {
                return false;
            }
            return true;
        }


        public void CreateAD()
        {
            // Default materials are shown first, so targets have a material before the first ad
            // arrives.
            RenderDefaultMaterial();
            InitUrl();
            // InitUrl has to run before this, because it assigns refreshLoop_coroutine.
            StartCoroutine(refreshLoop_coroutine);
        }

        // A coroutine activated in the Start method
        private IEnumerator RefreshLoop()
        {

            while (true)
            {
                Debug.Log(TAG + "RefreshLoop");
                if (ChkNetwork())
                {
                    Debug.Log(TAG + "connect server");
                    WWW www = new WWW(m_requestUrl + m_adid);
                    yield return www;

                    // Check if the request was fulfilled, then wait for 'refresh' seconds and refresh (request again) its content
                    if (www.text != "")
                    {
                        try
                        {
                            Debug.Log(TAG + "response=" + www.text);

                            // If the reply has no quoted refresh value, Convert throws here after
                            // the URLs are stored; GetAD is then skipped and the catch keeps the
                            // loop running.
                            GetFromJson(www.text);
                            GetAD(m_onnuri.ad_url);
                        }
                        catch (Exception e)
                        {
                            Debug.Log(TAG + "RefreshLoop error=" + e);
                        }
                    }
                }
                else
                {
                    Debug.Log(TAG + "disconnect server");
                    RenderDefaultMaterial();
                }

                yield return new WaitForSeconds(m_refresh_delay);
            }
        }

        /// <summary>
        /// Strips all spaces from the reply and then collects every "key":"value" pair whose value
        /// is a quoted string, joining the values with their quotes removed. For {"refresh": "10"}
        /// the text becomes "refresh":"10" and the result is 10. An unquoted value such as 10 does
        /// not match and gives "". Spaces inside values are lost as well. The closing quote in the
        /// pattern keeps imp_url from matching imp_url_gadget.
        /// </summary>
        string ValueFromKey(string input,string key)
        {
            input = input.Replace(" ", "");
            var patt = "\"" + key + "\":";
            var match = "\"[^\"]{0,}\"";
            Regex re;
            Match mc;
            string ret = "";

            re = new Regex(patt + match
            , RegexOptions.Compiled | RegexOptions.IgnoreCase);
            mc = re.Match(input);

            while (mc.Success)
            {
                String result = mc.Value;
                result=result.Replace(patt, "").Replace(" ", "").Replace("\"", "");
                ret += result;
                mc = mc.NextMatch();
            }
            return ret;
        }

        // Parse the JSON data received from the response
        private void GetFromJson(string json)
        {
            m_onnuri.imp_url = ValueFromKey(json, "imp_url");
            m_onnuri.ad_url = ValueFromKey(json, "ad_url");
            m_onnuri.imp_url_gadget = ValueFromKey(json, "imp_url_gadget");
            m_onnuri.refresh = ValueFromKey(json, "refresh");

            var delay = Convert.ToSingle(m_onnuri.refresh);
            // The float Range includes both ends, so the next wait lies between delay and delay +
            // 2.
            m_refresh_delay = UnityEngine.Random.Range(delay, delay + m_refresh_delay_range);

            var threshold = ValueFromKey(json, "imp_threshold");
            // Parsed after refresh, so when refresh fails the previous threshold stays.
            m_imp_threshold = Convert.ToInt32(threshold);
        }

        // Report that the ad has been rendered
        private void SendRenderComplete()
        {
            try
            {
                // Both reports start together and neither waits for the other; the gadget URL
                // simply starts first.
                StartCoroutine(ReportRenderComplete(m_onnuri.imp_url_gadget));
                StartCoroutine(ReportRenderComplete(m_onnuri.imp_url));
            }
            catch (Exception e)
            {
                Debug.Log(TAG + "SendRenderComplete=" + e);
            }
        }

        // Send render complete signal
        private IEnumerator ReportRenderComplete(string url)
        {
            WWW www = new WWW(url);
            yield return www;
            Debug.Log(TAG + "ReportRenderComplete=" + www.text);
        }

        // Prepare a URL to request an ad
        private void InitUrl()
        {
            GetAdvertisingIDAync();
            // The URL ends with "&adid=" so that RefreshLoop can append m_adid on each poll.
            m_requestUrl = m_base_address + "adreqv2/?app=" + m_app + "&inv_desc=" + m_invDesc + "&key=" + m_devKey + "&type=" + AD_TYPES[(int)m_adType] + "&size=" + AD_SIZES[(int)m_adSize] + "&adid=";
            // One enumerator is created and kept so that OnApplicationPause can stop it and start
            // it again.
            refreshLoop_coroutine = RefreshLoop();
        }

        // Handler for application pause and unpause events
        private void OnApplicationPause(bool pauseStatus)
        {
            // Only resuming is handled; on pause the loop is left alone. On resume the same
            // enumerator object is stopped and started again, rather than a new RefreshLoop.
            if (pauseStatus) { return; }
            if (refreshLoop_coroutine != null)
            {
                StopCoroutine(refreshLoop_coroutine);
                StartCoroutine(refreshLoop_coroutine);
            }
        }

        // A coroutine activated in the Start method that will be paused and resume depending on the state of the application
        private IEnumerator refreshLoop_coroutine = null;
    }
}
