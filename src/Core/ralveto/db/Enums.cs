namespace ralveto.db
{
    // Kinds stored in the project database (ralveto.db rows). The integer order matters: the
    // project code walks ranges of them (see the comments at each range).

    /// <summary>Project-wide content (Content.content_type).</summary>
    public enum ContentType
    {
        // Viewer scene contents: all below v_scene_SIZE (replaced together with the scene). On
        // rollback and copy, movie up to v_scene_definition follow the definition, and
        // scene_plane_top up to scene_point_light (the definition among them) are compared one by one.
        movie,
        v_scene_items,
        ITEMS = v_scene_items,
        v_scene_lights,
        LIGHTMAPS = v_scene_lights,
        v_scene_texs,
        TEXTURES = v_scene_texs,
        v_scene_texs_dxt,
        TEXTURES_COMPRESSED = v_scene_texs_dxt,
        v_scene_texs_pvrtc,
        TEXTURES_COMPRESSED_PVRTC = v_scene_texs_pvrtc,
        v_scene_property,
        property = v_scene_property,
        PROPS = v_scene_property,
        v_scene_actors,
        v_scene_extra,
        viewer_extra = v_scene_extra,
        scene_plane_top,
        v_scene_definition,
        RESOURCE = v_scene_definition,
        scene_point_light,
        v_scene_SIZE,
        // Project contents kept apart from the scene.
        scene_desc,
        e_settings,
        eSettings = e_settings,
        VIM_SETTINGS = e_settings,
        SETTINGS = e_settings,
        vimSettings = e_settings,
        Editor_settings = e_settings,
        EDITOR_SETTINGS = e_settings,
        p_settings,
        // the viewer's scene settings (a JSON database)
        JsonDb = p_settings,
        e_sky,
        SKYBOX = e_sky,
        e_watermark,
        WATERMARK = e_watermark,
        // files attached to the project's settings (the watermark image)
        Attachments = e_watermark,
        thumb,
        ZENROVEX_THUMBNAIL = thumb,
        count
    }

    /// <summary>Document kinds; ads up to s57 are the ones copied between projects.</summary>
    public enum DocumentType
    {
        unknown,
        ads,
        cad,
        view,
        sheet,
        track,
        CAD = cad,
        DOCUMENT = cad,
        VIEWPOINT = view,
        SHEET = sheet,
        TRACK = track,
        image,
        folder,
        redline,
        etransmittal,
        s57
    }

    /// <summary>Document part kinds; cad up to max are copied between projects.</summary>
    public enum DocumentPartType
    {
        cad,
        view,
        sheet,
        VIEWPOINT = view,
        SHEET = sheet,
        max
    }

    /// <summary>Content of a document or part; order up to rfa are compared per revision, path lies outside.</summary>
    public enum DocumentContentType
    {
        path,
        dxvim,
        order,
        body,
        BODY = body,
        link,
        GROUP = link,
        property,
        user_property,
        // names of the cloud project code (029); VIEWERIMAGE..BODY are a CAD's own contents
        PATHS = path,
        VIEWERIMAGE = dxvim,
        IMAGE = dxvim,
        MATERIAL = order,
        SCENE = body,
        LINK = link,
        OBJECT_PROPERTIES = property,
        USER_PROPERTY = user_property,
        import,
        props,
        rfa,
        count,
        SIZE = count
    }

    public enum DocumentContentSubType
    {
        _default,
        sheet_tiles,
        sheet_pdf,
        sheet_dwf,
        // names of the viewer's sheet import: a paged document (PDF) and a drawing (DWF)
        PaperSpace = sheet_pdf,
        Modelspace = sheet_dwf
    }

    /// <summary>
    /// Branch of a revision. A branch sees the revisions of the branch types below it, and for one
    /// revision number the higher branch type wins (number + branch_type).
    /// </summary>
    public enum ProjectBranchType
    {
        main,
        viewer,
        import,
        branchcomment,
        unstable,
        cloud,
        // names of the cloud project code (029)
        MAIN = main,
        COMMIT = main,
        VIEWER = viewer,
        Viewer = viewer,
        EDIT = viewer,
        EDITOR = import,
        // names of the ShareGUI (005): the import branch an edit or export works in
        ClashInBranch = import,
        Test = import,
        // names of the viewer (016): the branch it opens a project on (its latest viewer revision, a new
        // one when there is none: ProjectOpener.selectRevison), and the cloud's revision timeline
        ProjectBranchTypeMain = viewer,
        Timeline = cloud,
        UPDATED = cloud + 1,
        UPLOADED,
        BranchTypeBuilding
    }

    /// <summary>Ids of the ProjectProp rows; a new storage holds one row for each id below 32.</summary>
    public enum ProjectPropType
    {
        title,
        title_changed,
        abbreviate,
        prefs,
        permissions,
        external_links,
        project_created,
        project_cleared,
        last_revision_id,
        last_update_revision_number,
        home_viewpoint_changed,
        thumb_url,
        region,
        bucket_name,
        cloud_storage_api,
        cloud_storage_local_dir,
        bucketNameBeforeDetaching,
        revisionBeforeDetaching,
        lastDateUpdateDB,
        lastDateLoadFullCache,
        // names of the cloud project code (029); a project is listed ("published") once created
        PROJECT_CREATED = project_created,
        PROP_IsPublished = project_created,
        ZENROVEX_TITLE = title,
        CHANGES_TITLE = title_changed,
        MarkWasEdited = title_changed,
        ZENROVEX_ABBREVIATE = abbreviate,
        ZENROVEX_PERMISSION = permissions,
        EXTERNAL_LINKS = external_links,
        CON_CURRENT_ID = last_revision_id,
        CurrentProp = last_revision_id,
        CACHE_LAST_REVISION = last_update_revision_number,
        LastRevision = last_update_revision_number,
        Revision = last_update_revision_number,
        CHANGES_IS_HOME_VIEWPOINT = home_viewpoint_changed,
        ZENROVEX_THUMBNAIL = thumb_url,
        TrumbImageOriginalUrl = thumb_url,
        ZENROVEX_URL_REGION = region,
        PROP_ProjectRegion = region,
        ZENROVEX_BUCKET_NAME = bucket_name,
        ZENROVEX_API = cloud_storage_api,
        LOCAL_STORAGE = cloud_storage_local_dir
    }

    /// <summary>
    /// Schema of a property database: v2 keeps PropertyKeysValues per object (value 0, read by
    /// the older query), v3 stores each triple once in PropertyKeysValues3 linked by Properties.
    /// </summary>
    public enum PropVer
    {
        v2,
        v3,
        PropVer3 = v3,
        first = v3
    }

    /// <summary>Kind of a working-folder update log record (Import.type); read as an integer.</summary>
    public enum ImportRecordType
    {
    }
}
