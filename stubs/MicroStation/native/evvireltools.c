/* Stand-in for the plug-in's native helper EvvirelTools.dll (here libEvvirelTools.so): reads and turns MicroStation's
   view camera through the (stand-in) native library libstdmdlbltin.so. */
void mstn_get_camera(double *result, int view);
void mstn_set_camera(double px, double py, double pz, double tx, double ty, double tz,
                     double ux, double uy, double uz, double angle);

/* result: eye [0..2], target [3..5], up [6..8], angle [9] of the view (-1: the selected view). */
void GetCameraPosition(double *result, int view_num)
{
    mstn_get_camera(result, view_num);
}

void SetCameraPosition(double pX, double pY, double pZ, double tX, double tY, double tZ,
                       double upX, double upY, double upZ, double angle)
{
    mstn_set_camera(pX, pY, pZ, tX, tY, tZ, upX, upY, upZ, angle);
}
