/*
 * Sets up a scene descriptor in millimetres with the camera at the origin, looking along X with Y
 * up. It also sets a zero location angle, fixed month, day, hour and minute fields, and a static
 * scale factor that the sheet export reads.
 */
using System;
using vim.Vimexp2;
using vimexp;

namespace Evvirel
{
    internal class SceneDesc : SceneDescriptor
    {
        public static double m_scale = 0;
        double toMeters = 3.280839895013123;
        public SceneDesc()
        {
            // 1000 / 3.280839895013123 is about 304.8. The value is static and stays 0 until a
            // SceneDesc is constructed, and SheetsExport divides port coordinates and scales by
            // it.
            m_scale = 1000 / toMeters;
            this.data.cam_pos = new Vector3() { x = 0.0f, y = 0.0f, z = 0.0f };
            this.data.cam_dir = new Vector3() { x = 1.0f, y = 0.0f, z = 0.0f };
            this.data.cam_up = new Vector3() { x = 0.0f, y = 1.0f, z = 0.0f };
            this.data.units = Units.MILLIMETERS;
            this.data.location = new ProjectLocation();
            this.data.location.Angle = 0.0f;

            // Adds JulyDay - 1 days and Minutes minutes to the start of a fixed year. With both at
            // 1, the fields become month 1, day 1, hour 0, minute 1.
            int JulyDay = 1, Minutes = 1;
            var date = new DateTime(2016, 1, 1, 0, 0, 0);
            date = date.AddDays(JulyDay - 1);
            var d = date.AddMinutes(Minutes);
            this.data.month = d.Month;
            this.data.day = d.Day;
            this.data.hour = d.Hour;
            this.data.minutes = d.Minute;
        }
    }
}
