using System;
using System.Collections.Generic;
using System.IO;
using amazon.lib;
using UnityEngine;

/// <summary>How a sheet is exported to PDF: which issues are drawn on it, how they are drawn, and the page format.</summary>
public class ExportToPdfOptions
{
    public enum IssuesIncluded { NONE = 0, ALL = 1, FILTERED = 2, SELECTED = 3 }
    public enum IssuesFormat { PINS_AND_MARKUPS = 0, PINS = 1, MARKUPS = 2 }
    public enum PDFFormat { ORIGINAL = 0, A4 = 1, A3 = 2, LETTER = 3 }

    public IssuesIncluded issuesIncluded;
    public IssuesFormat issuesFormat;
    public PDFFormat pdfFormat;
    public int pinSize = 20;
    /// <summary>The filter preset whose issues are drawn (FILTERED).</summary>
    public issue.PresetCore preset;

    /// <summary>The options the user chose last time (kept in the settings).</summary>
    public static ExportToPdfOptions FromSettings(settings.Paramerters settings)
    {
        return new ExportToPdfOptions
        {
            issuesIncluded = settings.exportToPdfIssuesState,
            issuesFormat = settings.exportToPdfIssuesFormat,
            pdfFormat = settings.exportToPdfFormat,
            pinSize = settings.exportToPdfIssuePinSize,
        };
    }
}

/// <summary>
/// The window that asks how to export a sheet to PDF: the issues to draw (with the filter presets to
/// choose from), their format and the page format. Export keeps the choice in the settings and hands the
/// options on.
/// </summary>
public class ExportToPdfMessage : MonoBehaviour
{
    public static ExportToPdfMessage Instance { get { return aux.Singleton<ExportToPdfMessage>.Instance; } }

    Action<ExportToPdfOptions> onExport;

    public List<issue.PresetCore> Presets { get; private set; }
    public int SelectedPresetIndex { get; set; }
    public bool IsVisible { get { return gameObject.activeSelf && onExport != null; } }
    public ExportToPdfOptions Options { get; private set; }

    public void Open(List<issue.PresetCore> presets, int highlightPresetIndex, bool selectedIssuesOnly, Action<ExportToPdfOptions> onExport)
    {
        Presets = presets ?? new List<issue.PresetCore>();
        SelectedPresetIndex = highlightPresetIndex;
        Options = ExportToPdfOptions.FromSettings(SettingsService.Instance.CurrentSettings);
        if (selectedIssuesOnly)
            Options.issuesIncluded = ExportToPdfOptions.IssuesIncluded.SELECTED;
        this.onExport = onExport;
        gameObject.SetActive(true);
    }

    /// <summary>The user confirms: the choice goes to the settings and the export starts.</summary>
    public void Export()
    {
        if (onExport == null)
            return;
        var settings = SettingsService.Instance.CurrentSettings;
        settings.exportToPdfIssuesState = Options.issuesIncluded;
        settings.exportToPdfIssuesFormat = Options.issuesFormat;
        settings.exportToPdfFormat = Options.pdfFormat;
        settings.exportToPdfIssuePinSize = Options.pinSize;
        if (Options.issuesIncluded == ExportToPdfOptions.IssuesIncluded.FILTERED && SelectedPresetIndex >= 0 && SelectedPresetIndex < Presets.Count)
            Options.preset = Presets[SelectedPresetIndex];
        var handler = onExport;
        Close();
        handler(Options);
    }

    public void Close()
    {
        onExport = null;
        gameObject.SetActive(false);
    }
}

/// <summary>
/// Exports a sheet to a PDF file the user picks. A PDF sheet exported without issues is its own file
/// (copied); drawing issues or converting another document needs the vector document renderer, which is
/// not available here, so that ends in an error message.
/// </summary>
public class SheetExportToPDFHandler
{
    public void Export(ralveto.Project.Sheet sheetDoc, ExportToPdfOptions options)
    {
        if (sheetDoc == null)
            return;
        if (options.issuesIncluded != ExportToPdfOptions.IssuesIncluded.NONE || sheetDoc.BodyType != ralveto.Project.Sheet.BodyTypeEnum.PDF)
        {
            MessageBoxPopup.Instance.ShowError(aux.UserText.GetLocalizedString("Export to PDF is not available"));
            return;
        }
        amazon.lib.RevisionControl.Prj4_RequestContent(sheetDoc.Body, ralveto.Project.ContentSubtype.SHEET, (res, path) =>
        {
            if (!res.IsOk || string.IsNullOrEmpty(path))
            {
                MessageBoxPopup.Instance.ShowError(SkipContextBase.GetReason(res, aux.UserText.GetLocalizedString("Failed to get the sheet")));
                return;
            }
            var name = string.Join("_", aux.DocumentHelper.GetFullName(sheetDoc).Split(Path.GetInvalidFileNameChars())) + ".pdf";
            NativeDialogs.ShowSaveFileDialog((ok, target) =>
            {
                if (!ok || string.IsNullOrEmpty(target))
                    return;
                try
                {
                    File.Copy(path, target, true);
                }
                catch (Exception e)
                {
                    MessageBoxPopup.Instance.ShowError(e.Message);
                }
            }, name, NativeDialogs.MakeExtensionFilterString(new List<NativeDialogs.ExtensionFilter> { new NativeDialogs.ExtensionFilter("pdf", "PDF") }), ".pdf");
        });
    }
}
