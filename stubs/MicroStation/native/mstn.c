/* Stand-in for MicroStation's native library (stdmdlbltin.dll, here libstdmdlbltin.so): its view calls hand on to
   the managed stand-in host (Bentley.MstnPlatformNET.Session), which registered its callbacks with mstn_set_host;
   mstn_get_camera/mstn_set_camera are the view camera calls EvvirelTools (evvireltools.c) makes. */
typedef void (*get_camera_fn)(double *result, int view);
typedef void (*set_camera_fn)(double px, double py, double pz, double tx, double ty, double tz,
                              double ux, double uy, double uz, double angle);
typedef void *(*clip_by_info_fn)(unsigned long long *id, void *vinfo);
typedef void *(*clip_by_view_fn)(unsigned long long *id, int view);

static get_camera_fn get_camera;
static set_camera_fn set_camera;
static clip_by_info_fn clip_by_info;
static clip_by_view_fn clip_by_view;

void mstn_set_host(get_camera_fn g, set_camera_fn s, clip_by_info_fn ci, clip_by_view_fn cv)
{
    get_camera = g; set_camera = s; clip_by_info = ci; clip_by_view = cv;
}

/* The camera of a view of the active view group (-1: the selected view): eye, target, up, angle. */
void mstn_get_camera(double *result, int view)
{
    int i;
    for (i = 0; i < 10; i++) result[i] = 0;
    if (get_camera) get_camera(result, view);
}

void mstn_set_camera(double px, double py, double pz, double tx, double ty, double tz,
                     double ux, double uy, double uz, double angle)
{
    if (set_camera) set_camera(px, py, pz, tx, ty, tz, ux, uy, uz, angle);
}

void *mdlViewInfo_getClipBoundElementId(unsigned long long *id, void *vinfo)
{
    *id = 0;
    return clip_by_info ? clip_by_info(id, vinfo) : 0;
}

void *mdlView_getClipBoundaryElement(unsigned long long *id, int view)
{
    *id = 0;
    return clip_by_view ? clip_by_view(id, view) : 0;
}
