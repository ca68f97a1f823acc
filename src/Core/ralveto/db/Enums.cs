namespace ralveto.db
{
    // Kinds stored in the project database (ralveto.db rows). The integer order matters: the
    // project code walks ranges of them (see the comments at each range).

    /// <summary>Project-wide content (Content.content_type).</summary>
    public enum ContentType
    {
        // Viewer scene contents: all below v_scene_SIZE (replaced together with the scene).
        movie,
        v_scene_items,
        v_scene_lights,
        v_scene_texs,
        v_scene_texs_dxt,
        v_scene_texs_pvrtc,
        v_scene_property,
        v_scene_actors,
        v_scene_extra,
        v_scene_definition,
        v_scene_SIZE,
        // Project contents kept apart from the scene; scene_plane_top up to scene_point_light are
        // compared one by one on rollback.
        scene_plane_top,
        scene_desc,
        e_settings,
        eSettings = e_settings,
        p_settings,
        e_sky,
        e_watermark,
        thumb,
        scene_point_light,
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
        max
    }

    /// <summary>Content of a document or part; order up to rfa are compared per revision, path lies outside.</summary>
    public enum DocumentContentType
    {
        path,
        dxvim,
        order,
        body,
        link,
        property,
        user_property,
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
        sheet_dwf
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
        cloud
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
        lastDateLoadFullCache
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
