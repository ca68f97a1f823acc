/*
 * Setting EcoScoreUrl starts a coroutine that downloads a JSON record, parses it into a private
 * Description, fills the name, manufacturer and description labels and the two link actions, and
 * then starts a second download for the thumbnail shown in picture. Both coroutines and Update
 * share the description field, and the texture coroutine checks it again after its wait. Update
 * runs every frame and switches the holder element on or off from the visibility request and
 * whether a record has loaded. Awake has to fetch the holder before Update can use it.
 */
using System;
using System.Collections;
using iGUI;
using LitJson;
using UnityEngine;

#pragma warning disable 649

/// <summary>
/// Panel version of the eco-score fetch that also fills labels, link buttons and the thumbnail.
/// </summary>
[RequireComponent(typeof(iGUIElement))]
public class EcoScoreDescription : MonoBehaviour
{
    /// <summary>
    /// Stays null until a parse succeeds and is cleared by an empty address; its id is compared
    /// with each new address to decide whether to fetch again.
    /// </summary>
    private Description description;
    private bool visibled;

    private iGUIElement holder;

    public iGUIImage picture;
    public iGUILabel ecoScoreName;
    public iGUILabel manufacturer;
    public iGUIOpenUrl2Action fullInfo;
    public iGUILabel descriptionText;
    public iGUIOpenUrl2Action fullDescription;

    public string EcoScoreUrl
    {
        set
        {
            if (!String.IsNullOrEmpty(value))
            {
                // The address is compared with the id read from the JSON, so a repeated value is
                // skipped only when those two strings match exactly.
                if (description == null || value != description.id)
                {
                    StartCoroutine(ProcessEcoScoreUrl(value));
                }
            }
            else
            {
                // Visible then reports false, and the labels keep their last text because UpdateUI
                // returns early on null.
                description = null;
            }
        }
    }

    public bool Visible
    {
        get { return visibled && description != null; }
        set { visibled = value; }
    }

    private void Awake()
    {
        // RequireComponent makes sure an iGUIElement exists, so Update can call setEnabled on it
        // without a null check.
        holder = GetComponent<iGUIElement>();
    }

    /// <summary>
    /// Hides the panel when not requested; when requested but not yet loaded it keeps the current
    /// state until the record arrives.
    /// </summary>
    private void Update()
    {
        if (visibled && description != null)
        {
            // visibled is true in this branch, so this always enables the panel.
            holder.setEnabled(visibled);
            return;
        }

        if (visibled)
        {
            return;
        }

        holder.setEnabled(false);
    }

    private void UpdateUI()
    {
        if (description == null)
        {
            return;
        }

        ecoScoreName.label.text = description.name;
        manufacturer.label.text = description.manufacturer;
        descriptionText.label.text = description.description;

        // Missing JSON fields arrive here as empty strings, so the link actions get empty
        // addresses rather than null.
        fullInfo.url = description.ecoURL;
        fullDescription.url = description.descriptionUrl;
    }

    private IEnumerator ProcessEcoScoreUrl(string url)
    {
        var www = new WWW(url);
        // The coroutine waits here until the download finishes or fails.
        yield return www;
        if (!string.IsNullOrEmpty(www.error))
        {
            DebugConsole.Log("Get URL error: {0} {1}", url, www.error);
            yield break;
        }
        try
        {
            description = PareseURL(www.text);
            StartCoroutine(DownloadTexture(description.textureUrl));
            // Labels update straight after parsing; the picture fills in later once the texture
            // arrives.
            UpdateUI();
        }
        catch (UnityException ex)
        {
            description = null;
            DebugConsole.Log("Can't get url {0}. Exception: {1}", url, ex.Message);
        }
    }

    private IEnumerator DownloadTexture(string url)
    {
        // Exits when the record was cleared or ThumbUrl found no usable thumbnail address.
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
            // Checked again because the record may be cleared while the texture download is
            // running.
            if (description != null)
            {
                // Size is a placeholder; LoadImageIntoTexture resizes it to the downloaded image.
                var texture = new Texture2D(2, 2);
                www.LoadImageIntoTexture(texture);
                description.texture = texture;
                picture.image = texture;
            }
        }
        catch (UnityException ex)
        {
            DebugConsole.Log("Can't get url {0}. Exception: {1}", url, ex.Message);
        }
    }

    private Description PareseURL(string data)
    {
        try
        {
            JsonData jsonData = JsonMapper.ToObject(data);
            // Only a top-level JSON object is accepted; an array or a scalar gives null.
            if (jsonData == null || !jsonData.IsObject)
            {
                return null;
            }

            var descriptionObject = new Description();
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

        // The IDictionary cast tests whether the key exists before indexing, so a missing "images"
        // key gives an empty address.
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
        // A missing or non-string "thumb" value becomes null here and is returned as an empty
        // string below.
        var url = thumbValue != null && thumbValue.IsString ? (string)thumbValue : null;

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

        JsonData prop = ((IDictionary)obj).Contains(name) ? obj[name] : null;
        // Numbers, booleans and nested objects all come back as an empty string.
        return prop == null || !prop.IsString ? string.Empty : (string)prop;
    }

    private static string DescriptionAnalizer(string value, out string url)
    {
        url = String.Empty;

        if (String.IsNullOrEmpty(value))
        {
            return value;
        }

        // For a value such as: text <a href="http...">, url takes everything from "http" up to the
        // next double quote, and the result is the text before the first "<".
        int index = value.IndexOf("http");
        int end = index == -1 ? -1 : value.IndexOf('"', index);
        if (end == -1 || index == -1)
        {
            // With no "http", or no closing quote after it, the whole value comes back unchanged
            // and url stays empty.
            return value;
        }

        url = value.Substring(index, end - index);

        // This search starts again from position 0, so any "<" before the link also cuts the
        // returned text.
        index = value.IndexOf("<");

        if (index == -1)
        {
            return value;
        }

        return value.Substring(0, index);
    }

    /// <summary>
    /// Filled by PareseURL; texture is set only later, after the thumbnail download succeeds.
    /// </summary>
    private class Description
    {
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
