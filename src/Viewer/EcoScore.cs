/*
 * Loads an eco-score record from the URL assigned to EcoScoreUrl, parses a few JSON fields into a
 * private description and then downloads its thumbnail texture into that description. Assigning an
 * empty value clears the description. Assigning a value equal to the stored id starts no request.
 * Both requests run as coroutines; a failed request is logged and leaves the description as it
 * was. Visible reports true only when the flag is set and a description is loaded.
 */
using System;
using System.Collections;
using LitJson;
using UnityEngine;

#pragma warning disable 649

public class EcoScore : MonoBehaviour
{
    private EcoScoreDescription description;
    private bool visibled;

    public string EcoScoreUrl
    {
        set
        {
            if (!String.IsNullOrEmpty(value))
            {
                // Compares the new value with the stored record's id, not with the previous URL.
                if (description == null || value != description.id)
                {
                    StartCoroutine(ProcessEcoScoreUrl(value));
                }
            }
            else
            {
                description = null;
            }
        }
    }

    public bool Visible
    {
        // A set flag alone is not enough; without a parsed record this stays false.
        get { return visibled && description != null; }
        set { visibled = value; }
    }

    private IEnumerator ProcessEcoScoreUrl(string url)
    {
        var www = new WWW(url);
        yield return www;
        if (!string.IsNullOrEmpty(www.error))
        {
            DebugConsole.Log("Get URL error: {0} {1}", url, www.error);
            yield break;
        }
        try
        {
            // The record is stored before its texture arrives, so texture stays null until
            // DownloadTexture completes.
            description = PareseURL(www.text);
            StartCoroutine(DownloadTexture(description.textureUrl));
        }
        catch (UnityException ex)
        {
            description = null;
            DebugConsole.Log("Can't get url {0}. Exception: {1}", url, ex.Message);
        }
    }

    private IEnumerator DownloadTexture(string url)
    {
        // Skips when no record was parsed or the JSON had no thumbnail.
        if (description == null || String.IsNullOrEmpty(url))
        {
            yield break;
        }

        var www = new WWW(url);
        yield return www;
        if (!string.IsNullOrEmpty(www.error))
        {
            DebugConsole.Log("Get URL error: {0} {1}", url, www.error);
            yield break;
        }
        try
        {
            // The setter may have cleared the record while the download ran.
            if (description != null)
            {
                description.texture = www.texture;
            }
        }
        catch (UnityException ex)
        {
            DebugConsole.Log("Can't get url {0}. Exception: {1}", url, ex.Message);
        }
    }

    private EcoScoreDescription PareseURL(string data)
    {
        try
        {
            // A JSON array or scalar returns null instead of a record; a JsonException is logged
            // and also yields null.
            JsonData jsonData = JsonMapper.ToObject(data);
            if (jsonData == null || !jsonData.IsObject)
            {
                return null;
            }

            var descriptionObject = new EcoScoreDescription();
            descriptionObject.id = StringProperty("id", jsonData);
            descriptionObject.name = StringProperty("name", jsonData);
            descriptionObject.manufacturer = StringProperty("manufacturer_name", jsonData);
            descriptionObject.ecoURL = StringProperty("eco_url", jsonData);
            descriptionObject.description = DescriptionAnalizer(StringProperty("description", jsonData), out descriptionObject.descriptionUrl);
            descriptionObject.textureUrl = ThumbUrl(jsonData);
            return descriptionObject;
        }
        catch (JsonException ex)
        {
            DebugConsole.Log("Couldn't parse EcoScore Json: {0}\n\n Exception: {1}", data, ex);
        }
        return null;
    }

    private static string ThumbUrl(JsonData obj)
    {
        if (obj == null || !obj.IsObject)
        {
            return string.Empty;
        }

        // Reads images[0].thumb; a missing key, an empty or non-array images, or a non-string
        // thumb gives an empty string.
        JsonData images = ((IDictionary)obj).Contains("images") ? obj["images"] : null;

        if (images == null || !images.IsArray || images.Count < 1)
        {
            return string.Empty;
        }

        JsonData thumb = images[0];

        if (thumb == null || !thumb.IsObject)
        {
            return string.Empty;
        }

        JsonData thumbValue = ((IDictionary)thumb).Contains("thumb") ? thumb["thumb"] : null;
        var url = thumbValue != null && thumbValue.IsString ? (string)thumbValue : string.Empty;

        if (String.IsNullOrEmpty(url))
        {
            return string.Empty;
        }

        return url;
    }

    private static string StringProperty(string name, JsonData obj)
    {
        if (String.IsNullOrEmpty(name) || obj == null)
        {
            return "";
        }

        // A missing key or a non-string value gives an empty string.
        JsonData prop = obj.IsObject && ((IDictionary)obj).Contains(name) ? obj[name] : null;
        return prop == null || !prop.IsString ? string.Empty : (string)prop;
    }

    /// <summary>
    /// Takes url from the first "http" up to the next double quote and returns the text before the
    /// first "&lt;". For `Eco text &lt;a href="http..."&gt;`, url is the quoted address and the
    /// result is "Eco text ". If there is no quote after "http", the value comes back whole with an
    /// empty url.
    /// </summary>
    private static string DescriptionAnalizer(string value, out string url)
    {
        url = String.Empty;

        if (String.IsNullOrEmpty(value))
        {
            return value;
        }

        int index = value.IndexOf("http");
        int end = index == -1 ? -1 : value.IndexOf('"', index);
        if (end == -1 || index == -1)
        {
            return value;
        }

        url = value.Substring(index, end - index);

        index = value.IndexOf("<");

        // A url was found but there is no markup, so the whole text is kept.
        if (index == -1)
        {
            return value;
        }

        return value.Substring(0, index);
    }

    private class EcoScoreDescription
    {
        /// <summary>
        /// Null until the thumbnail download succeeds.
        /// </summary>
        public Texture texture;

        public string id = string.Empty;
        public string name = string.Empty;
        public string description = string.Empty;
        public string descriptionUrl = string.Empty;
        public string manufacturer = string.Empty;
        public string ecoURL = string.Empty;
        public string otherInfo = string.Empty;
        public string textureUrl = string.Empty;
    }
}
