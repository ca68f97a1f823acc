using aux;
using ralveto.db;
using Sheet = ralveto.Project.Sheet;

/// <summary>
/// A sheet as it was at one revision of the project: the document, the document at that revision
/// (what is shown), and, for a sheet that is a file of a connected service, that file's version.
/// </summary>
public class SheetRevision
{
    public readonly NN<Sheet> sheetDoc;
    public readonly NN<Sheet> evvirelRevSheet;
    public readonly ProjectRev dbRevision;
    public readonly ISheetZenrovexRevision zenrovex;

    /// <summary>The version number of the service's file (null for a sheet kept in the project).</summary>
    public readonly IGetEventedProperty<long?> zenrovexVersionNumberProp;
    public readonly IGetEventedProperty<bool> IsRevisionWithZenrovexLinkProp;
    /// <summary>Opens the file in the service's gallery; null for a sheet kept in the project.</summary>
    public readonly IIconButtonConnection openInZenrovexConnection;

    /// <summary>A revision found for an issue's sheet record (Markers2.TryGetRevisionByVimData).</summary>
    public SheetRevision(NN<Sheet> sheetDoc, NN<ProjectRev> projRev, ISheetZenrovexRevision zenrovex)
        : this(sheetDoc, projRev.nn, zenrovex)
    {
    }

    public SheetRevision(NN<Sheet> sheetDoc, ProjectRev projRev, ISheetZenrovexRevision zenrovex)
    {
        this.sheetDoc = sheetDoc;
        dbRevision = projRev;
        this.zenrovex = zenrovex;
        var atRevision = projRev != null ? ((ralveto.Project.IDocument)sheetDoc.nn).SelectRevision(projRev) as Sheet : null;
        evvirelRevSheet = NN<Sheet>.TryCreate(atRevision) ?? sheetDoc;
        zenrovexVersionNumberProp = zenrovex != null ? zenrovex.versionNumber : new EventedPropertyGet<long?>(null);
        IsRevisionWithZenrovexLinkProp = new EventedPropertyGet<bool>(zenrovex != null);
        if (zenrovex != null)
            openInZenrovexConnection = new IconButtonConnection(TypeHelper.CreateTrueProp(), TypeHelper.CreateTrueProp(), zenrovex.ShowInZenrovexGallery);
    }

    public IZenrovex GetZenrovexObj()
    {
        if (zenrovex == null)
            return null;
        var obj = zenrovex.GetZenrovexObj();
        return obj.nn;
    }

    /// <summary>The sheet at its last revision, with the current version of its service file when it is one.</summary>
    public static NN<SheetRevision> GenerateLastVersion(NN<Sheet> sheetDoc)
    {
        var doc = (ralveto.Project.IDocument)sheetDoc.nn;
        ISheetZenrovexRevision zenrovex = null;
        var body = sheetDoc.nn.Body;
        if (body != null && body.IsZENROVEXLinkByIndex(1))
        {
            var link = body.GetZENROVEXLinkByIndex(1);
            var cde = ZenrovexHelper.CDEs.Find(z => z.nn.Provider() == link.Provider);
            if (cde.nn != null)
            {
                var file = cde.nn.TryCreateFile(new vim.Marker.ZENROVEXLink(link.Provider, link.FileId, link.CompanyId, link.ProjectId, link.Name, link.Url));
                if (file != null)
                    zenrovex = new SheetZenrovexRevizion(file);
            }
        }
        return NN<SheetRevision>.TryCreate(new SheetRevision(sheetDoc, doc.Revision(), zenrovex)).Value;
    }
}

/// <summary>Where an issue was put on a sheet: the point, the view of the sheet then, and the scene point it maps to.</summary>
public struct SheetMarkerData
{
    public ralveto.Project.Sheet sheetDoc;
    public UnityEngine.Vector2 viewCenter;
    public float viewZoom;
    public UnityEngine.Vector2 markerPosSheet;
    public vim.SMarker.SheetRevision sheetRevision;
    public SheetMarkerMappingData? mappingData;

    public SheetMarkerData(ralveto.Project.Sheet sheetDoc, UnityEngine.Vector2 pos)
    {
        this.sheetDoc = sheetDoc;
        viewCenter = pos;
        viewZoom = 1;
        markerPosSheet = pos;
        sheetRevision = null;
        mappingData = null;
    }

    public void Set3dData(SheetMarkerMappingData data)
    {
        mappingData = data;
    }
}

/// <summary>The viewport a point of a sheet lies in and the scene point it stands for.</summary>
public struct SheetMarkerMappingData
{
    public readonly vim.SViewPort port;
    public readonly UnityEngine.Vector2 portUV;
    public readonly UnityEngine.Vector3 scenePos;
    public readonly UnityEngine.Vector3 viewDir;

    public string portId { get { return port != null ? port.Id : null; } }

    /// <summary>The scene point and the direction the viewport looks in (Markers2's names).</summary>
    public UnityEngine.Vector3 position3d { get { return scenePos; } }
    public UnityEngine.Vector3 forward3d { get { return viewDir; } }

    public SheetMarkerMappingData(vim.SViewPort port, UnityEngine.Vector2 portUV, UnityEngine.Vector3 scenePos, UnityEngine.Vector3 viewDir)
    {
        this.port = port;
        this.portUV = portUV;
        this.scenePos = scenePos;
        this.viewDir = viewDir;
    }
}
