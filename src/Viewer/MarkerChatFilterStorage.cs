/*
 * Persists the chat type-filter flags in PlayerPrefs under one key. Load leaves the context
 * unchanged when nothing is stored, which reads back as -1.
 */
using UnityEngine;
using vim;
using VimException = vim.VimNetwork.Exception;
using VimTimeOutException = vim.VimNetwork.TimeOut;
using VimAuthorizationEXception = vim.VimNetwork.AuthorizationException;
using VimInvalidDataException = vim.VimNetwork.InvalidDataException;

public class MarkerChatFilterStorage
{
    private const string TYPE_FILTER_KEY = "MarkerChatFilter_ByType";

    public void Load(MarkerChatFilterContext context)
    {
        int value = PlayerPrefs.GetInt(TYPE_FILTER_KEY, -1);
        if (value != -1)
        {
            // Both Load and Save cast through byte, so only the low eight bits of the flags are
            // kept.
            MarkerChatFilterContext.TypeFilterFlags typeFlagsRest = (MarkerChatFilterContext.TypeFilterFlags)(byte)value;
            context.TypeFlags = typeFlagsRest;
        }
    }

    public void Save(MarkerChatFilterContext context)
    {
        int toSave = (byte)context.TypeFlags;
        PlayerPrefs.SetInt(TYPE_FILTER_KEY, toSave);

    }

}
