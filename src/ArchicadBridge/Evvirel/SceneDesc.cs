/*
 * Describes the scene's camera, units, location angle and a date and time. The default constructor
 * places the camera at the origin looking along +x with +y up. The array constructor reads camera
 * vectors, angle, day of year and minute of day from a flat array of boxed doubles. Both set
 * meters and turn day and minute into month, day, hour and minute within 2016.
 */
using System;
using System.Windows;
using vimexp;
using vim.Vimexp2;

namespace Evvirel
{
    class SceneDesc : SceneDescriptor
    {

        public SceneDesc()
        {
            this.data.cam_pos = new vimexp.Vector3
            {
                x = 0f,
                y = 0f,
                z = 0f,
            };

            this.data.cam_dir = new vimexp.Vector3
            {
                x = 1f,
                y = 0f,
                z = 0f,
            };

            this.data.cam_up = new vimexp.Vector3
            {
                x = 0f,
                y = 1f,
                z = 0f,
            };

            this.data.units = vimexp.Units.METERS;

            this.data.location = new vimexp.ProjectLocation();
            this.data.location.Angle = 0;

            // Day 1 and minute 1 give January 1 at 00:01, so month 1, day 1, hour 0, minutes 1.
            int day = 1;
            int minute = 1;
            // 2016 is a leap year, so day 60 maps to February 29.
            DateTime date = new DateTime(2016,1,1,0,0,0);
            date = date.AddDays((double)(day - 1));
            date = date.AddMinutes((double)minute);
            data.month = date.Month;
            data.day = date.Day;
            data.hour = date.Hour;
            data.minutes = date.Minute;
        }

        public SceneDesc(Object obj_array)
        {
            // A non-array input leaves every field at its default, units included.
            Array cam_array = obj_array as Array;

            if (cam_array != null)
            {
                this.data.cam_pos = new vimexp.Vector3 { x = (float)(double)cam_array.GetValue(0), y = (float)(double)cam_array.GetValue(1), z = (float)(double)cam_array.GetValue(2) };
                this.data.cam_dir = new vimexp.Vector3 { x = (float)(double)cam_array.GetValue(3), y = (float)(double)cam_array.GetValue(4), z = (float)(double)cam_array.GetValue(5) };
                this.data.cam_up = new vimexp.Vector3 { x = (float)(double)cam_array.GetValue(6), y = (float)(double)cam_array.GetValue(7), z = (float)(double)cam_array.GetValue(8) };
                this.data.units = Units.METERS;
                this.data.location = new vimexp.ProjectLocation();
                // Index 9 is the location angle; indexes 10 to 12 are not read.
                this.data.location.Angle = (double)cam_array.GetValue(9);
                // Example: day 32 and minute 750 give January 1 plus 31 days, which is February 1,
                // then 12:30, so month 2, day 1, hour 12, minutes 30.
                int day = (int)(double)(cam_array.GetValue(13));
                int minute = (int)(double)(cam_array.GetValue(14));
                DateTime date = new DateTime(2016, 1, 1, 0, 0, 0);
                date = date.AddDays((double)(day - 1));
                // Minutes past 1439 roll into the next day; for example, day 1 with minute 1500
                // gives January 2 at 01:00.
                date = date.AddMinutes((double)minute);
                data.month = date.Month;
                data.day = date.Day;
                data.hour = date.Hour;
                data.minutes = date.Minute;
            }
        }
    }
}
