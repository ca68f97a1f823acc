/*
 * Turns the outcome of a cloud or project request, plus optional details, into one localized
 * message. ToMessage takes the text mapped to the result, or a generic text that receives the
 * result's name and number ahead of the details. CountPlaces gives how many {n} places the text
 * holds. Missing details become empty strings, and extra ones are appended after the text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using amazon.lib;

namespace aux
{
    /// <summary>
    /// The message a user reads for an outcome of a cloud or project request, in the current language.
    /// Details (project title, path, server text) are filled into the text's {n} places, or added after
    /// it when the text has none.
    /// </summary>
    public static class NetworkHelper
    {
        /// <summary>
        /// A result can share its text with another (AccessDenied and Forbidden). Texts are
        /// localized only when ToMessage uses them, and a result missing here gets the generic
        /// text.
        /// </summary>
        private static readonly Dictionary<Result, string> texts = new Dictionary<Result, string>
        {
            { Result.Ok, "Done." },
            { Result.NoConnections, "No connection to the server. Check the internet connection and try again." },
            { Result.Timeout, "The server did not answer in time. Try again later." },
            { Result.AccessDenied, "You have no rights for this operation." },
            { Result.Forbidden, "You have no rights for this operation." },
            { Result.UserRoleDenied, "Your licence does not allow this operation." },
            { Result.INCORRECT_AUTH, "You are not logged in. Log in and try again." },
            { Result.OLD_TICKET, "Your session has expired. Log in again." },
            { Result.DataNotFound, "The requested data was not found on the server." },
            { Result.InvalidParameters, "The request was not accepted by the server (invalid parameters)." },
            { Result.ErrorServer, "The server could not complete the request. Try again later." },
            { Result.InternalError, "Internal error: {0}" },
            { Result.ERR_PROCESSING, "The model could not be processed on the server." },
            { Result.ERR_PROCESSING_CONFLICT, "The model is already being processed on the server." },
            { Result.ERR_PROCESSING_DROPPET_OLD_TASK, "A newer upload replaced this processing task." },
            { Result.ERR_S3_UPLOAD, "The upload to the cloud storage failed." },
            { Result.ERR_S3_UPLOAD_IS_CORRUPTED, "The uploaded data is corrupted. Upload the project again." },
            { Result.ERR_REFERENCE_PROJECT_BROKEN_SETTINGS, "The settings of the reference project are broken." },
            { Result.PLAY4_REQUEST_ERROR, "The request to the processing service failed: {0}" },
            { Result.PLAY4_DATA_ERROR, "The processing service returned wrong data: {0}" },
            { Result.LoadModelDatabaseIsLocked, "Project {0} is locked by another program ({1})." },
            { Result.ERR_STORAGE_NOT_ENOUGH_SPACE, "Not enough space on the disk for project {0} ({1})." },
            { Result.ProjectIsInactive, "The project is inactive." },
            { Result.LicenseExpired, "The licence has expired." },
            { ResultExt.RevisionControlProjectTeamSpaceLimitFull, "The team has no free seats left." },
            { ResultExt.RevisionControlProjectCompanyTeamChange, "The owner's rights cannot be changed." },
            { ResultExt.UsersInviteDenied, "You have no rights to invite these users." },
        };

        public static string ToMessage(Result result, params object[] details)
        {
            string text;
            if (!texts.TryGetValue(result, out text))
                text = "The operation failed: {0} ({1}).";
            text = UserText.GetLocalizedString(text);
            // Null details and details whose text is empty are dropped, so a later detail moves up
            // into an earlier place.
            var values = details == null ? new List<object>() : details.Where(d => d != null && d.ToString().Length > 0).ToList();
            // In the generic text, the result's name takes {0} and its number takes {1}, so the
            // details start after them. For an unmapped result R of value n with one detail "x",
            // the message is "The operation failed: R (n). x".
            if (!texts.ContainsKey(result))
                values.InsertRange(0, new object[] { result, (int)result });
            int places = CountPlaces(text);
            // Padding means string.Format always has an argument for each place. For example,
            // LoadModelDatabaseIsLocked with only a title ends in "by another program ()."
            while (values.Count < places)
                values.Add(string.Empty);
            string message = string.Format(text, values.ToArray());
            // Details beyond the places are joined with spaces after the formatted text instead of
            // being lost.
            if (values.Count > places)
                message += " " + string.Join(" ", values.Skip(places).Select(v => v.ToString()).ToArray());
            return message;
        }

        private static int CountPlaces(string text)
        {
            int count = 0;
            // Counts only consecutive places from {0}, so a text that uses {1} without {0} counts
            // zero.
            while (text.Contains("{" + count + "}"))
                count++;
            return count;
        }
    }
}
