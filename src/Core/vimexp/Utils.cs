/*
 * Provides helpers for exporter identifiers, display units, project-settings JSON and scene
 * bounds. CalculatePosGuid folds a placement's position, scale and rotation through
 * vim.Hash.incLong into the two Guid halves. The int and long helpers build or read only the low
 * half, and Combine XORs Guids byte by byte. UnitInfo keeps one shared instance whose unit, chosen
 * by an overridable SetUnits, decides its scale and suffixes; the scale is forwarded to
 * ralveto.Utils. writeProjectSettings merges the scene date, site and UI defaults into a JSON
 * stream, and CheckBBox rejects boxes that are both far from the origin and large.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.IO;

using LitJson;

using Log = amazon.lib.Log;

namespace vimexp
{
	public class Utils
	{
        /// <summary>
        /// Position and scale feed one running hash and rotation feeds another. Scale is hashed
        /// only when it is not almost (1,1,1), so unit scale gives the same result as no scaling.
        /// </summary>
        public static vimexp.Guid CalculatePosGuid(Vector3d position, Matrix3x3d rotation, Vector3 scale) {
            ulong resLo = 0;
            ulong resHi = 0;
            resLo = vim.Hash.incLong(resLo, position.x);
            resLo = vim.Hash.incLong(resLo, position.y);
            resLo = vim.Hash.incLong(resLo, position.z);
            if (!scale.AlmostEqual(Vector3.ONE)) {
				resLo = vim.Hash.incLong(resLo, scale.x);
				resLo = vim.Hash.incLong(resLo, scale.y);
				resLo = vim.Hash.incLong(resLo, scale.z);
			}
            if (rotation != null) {
                resHi = vim.Hash.incLong(resHi, rotation.m00);
                resHi = vim.Hash.incLong(resHi, rotation.m01);
                resHi = vim.Hash.incLong(resHi, rotation.m02);

                resHi = vim.Hash.incLong(resHi, rotation.m10);
                resHi = vim.Hash.incLong(resHi, rotation.m11);
                resHi = vim.Hash.incLong(resHi, rotation.m12);

                resHi = vim.Hash.incLong(resHi, rotation.m20);
                resHi = vim.Hash.incLong(resHi, rotation.m21);
                resHi = vim.Hash.incLong(resHi, rotation.m22);
            }
            else {
                // A null rotation hashes the nine identity-matrix values row by row, the same
                // sequence an explicit identity rotation feeds in.
                resHi = vim.Hash.incLong(resHi, 1d);
                resHi = vim.Hash.incLong(resHi, 0d);
                resHi = vim.Hash.incLong(resHi, 0d);

                resHi = vim.Hash.incLong(resHi, 0d);
                resHi = vim.Hash.incLong(resHi, 1d);
                resHi = vim.Hash.incLong(resHi, 0d);

                resHi = vim.Hash.incLong(resHi, 0d);
                resHi = vim.Hash.incLong(resHi, 0d);
                resHi = vim.Hash.incLong(resHi, 1d);
            }
            // LongToGUID takes (lo, hi), so the rotation hash lands in lo and the position/scale
            // hash in hi.
            return LongToGUID(resHi, resLo);
        }

        public static Guid IntToGUID(uint id)
        {
            return new Guid(id);
        }

        public static Guid IntToGUID(int id)
        {
            // The int goes through uint, so -1 becomes lo 0xFFFFFFFF (4294967295) with no 64-bit
            // sign extension, and hi stays 0.
            return new Guid((uint)id);
        }

        public static Guid LongToGUID(ulong lo, ulong hi = 0ul)
        {
            return new Guid(lo, hi); //make sure hi bits are always defined
        }

        public static long GUIDToLong(Guid id) {
            // Keeps only lo, reinterpreted as signed: a lo of 2^63 or above comes back negative,
            // and hi is dropped.
            return (long)id.lo;
        }

        public static Guid Combine(params Guid[] guids)
		{
			var data = new byte[16];
			var bytes = guids.Select(x => x.ToByteArray()).ToArray();
			// XOR makes the result independent of argument order and cancels pairs, so Combine(a,
			// b, a) equals b.
			for (int i = 0; i < 16; ++i)
				data[i] = bytes.Aggregate<byte[], byte>(0, (current, array) => (byte)(current ^ array[i]));

			var result = new Guid(data);
			// Zero arguments, or inputs that cancel out such as Combine(a, a), give an all-zero
			// result, and that throws.
			if (result.IsEmpty())
				throw new ApplicationException("Guid.Combine results null guid");
			return result;
		}


        /// <summary>
        /// The static field holds the one current instance; each Create call replaces it.
        /// </summary>
        public class UnitInfo {
			private static UnitInfo unitInfo;

			public static UnitInfo Get() {
				// Lazily builds the base type, which uses feet; once Create<T> has built a
				// subclass, Get returns that instead.
				if(unitInfo == null) {
					unitInfo = Create<UnitInfo>();
				}
				return unitInfo;
			}
			public static UnitInfo Create<T>() where T : UnitInfo, new() {
				// SetUnits must run before FillUnits, because FillUnits derives scale and suffixes
				// from units.
				unitInfo = new T();
				unitInfo.SetUnits();
				unitInfo.FillUnits();
				return unitInfo;
			}
			/// <summary>
			/// Scale is how much user units have in 1 foot
			/// </summary>
			public double scale { get; private set; }
			public string sufForClashes { get; private set; }
			public string suffix { get; private set; }
			public Units units { get; protected set; }

			/// <summary>
			/// Override point where a subclass chooses a different unit.
			/// </summary>
			public virtual void SetUnits() {
				units = Units.FEET;
			}

			private void FillUnits()
			{
				// Only meters, centimeters, millimeters, feet and inches get a clash suffix; every
				// other unit leaves it empty.
				sufForClashes = "";
				const double meter2foot = 3.28083989501312335958005267542917373660498687664042; 
				switch (units) {
					case Units.METERS:
						// Scale is user units per foot: 1 / 3.2808 ≈ 0.3048 m per foot, so
						// centimeters give ≈ 30.48 and millimeters ≈ 304.8.
						scale = 1 / meter2foot;
						suffix = sufForClashes = " m";
						break;
					case Units.CENTIMETERS:
						scale = 100 / meter2foot;
						suffix = sufForClashes = " cm";
						units = Units.CENTIMETERS;
						break;
					case Units.MILLIMETERS:
						scale = 1000 / meter2foot;
						suffix = sufForClashes = " mm";
						units = Units.MILLIMETERS;
						break;
					case Units.FEET: 
						scale = 1;
						sufForClashes = " '";
						suffix = " ft";
						break;
					case Units.INCHES:
						scale = 12;
						sufForClashes = " \"";
						suffix = " in";
						break;
					case Units.YARDS:
						scale = 1.0 / 3;
						suffix = " yd"; 
						break;
					case Units.KILOMETERS:
						scale = 0.001 / meter2foot;
						suffix = " km";
						break;
					case Units.MICROINCHES:
						scale = 12000000;
						suffix = " ui";
						break;
					case Units.MICROMETERS:
						scale = 1000000 / meter2foot;
						suffix = " um";
						break;
					case Units.MILES:
						scale = 1.0 / 5280;
						suffix = " mi";
						break;
					case Units.MILS:
						scale = 12000;
						suffix = " Mils";
						break;
					// An unlisted unit gets scale 1 and no suffix, leaving suffix null on the
					// fresh instance Create makes.
					default:
						scale = 1;
						break;
				}
                // Passes the derived scale on, so this runs on every Create.
                ralveto.Utils.SetUnitScale(scale);


			}

            
		}
        
		/// <summary>
		/// Merges date, site and UI settings into any JSON already in the stream and writes it back
		/// from position 0; every error is only traced. Returns the stream written, a new memory
		/// stream when stream is null (a new file).
		/// </summary>
		public static Stream writeProjectSettings(Stream stream, SceneDesc sceneDef, vim.SiteLocation SiteLocation = null, int MeasureUnitsSettings = 0, bool isNew = false) {
			try {
				var data = new JsonData();
				if(stream != null) {
					var sr = new StreamReader(stream, ralveto.Utils.EncodingUTF8);
					try {
						// Content that fails to parse is dropped, and the settings are rebuilt
						// from an empty object.
						data = JsonMapper.ToObject(sr);
					} catch(JsonException) {
					}
				}
				bool bNewWeather = false;
				JsonData weather;
				if(!data.TryGetValue("weather_settings", out weather)) {
					weather = new JsonData();
					// Both keys hold the same JsonData, so later writes to weather show up under
					// each.
					data["weather_settings"] = weather;
					data["weather_settings_cad"] = weather;
					bNewWeather = true;
				} else {
					JsonData cad_weather;
					if(data.TryGetValue("weather_settings_cad", out cad_weather)) {
						// If the stored date differs from the scene in any of the five fields, the
						// weather block is rewritten.
						bNewWeather = cad_weather["Year"].GetInt() != sceneDef.year || cad_weather["Month"].GetInt() != sceneDef.month || cad_weather["Day"].GetInt() != sceneDef.day || cad_weather["Hour"].GetInt() != sceneDef.hour || cad_weather["Minutes"].GetInt() != sceneDef.minutes;
						if(bNewWeather) {
							Log.Write("cad weather_settings changed.");
						}
					} else {
						// With no cad copy, the key is pointed at the existing settings without
						// rewriting them.
						data["weather_settings_cad"] = weather;
					}
				}
				if(bNewWeather) {
					weather["Year"] = (JsonData)sceneDef.year;
					weather["Month"] = (JsonData)sceneDef.month;
					weather["Day"] = (JsonData)sceneDef.day;
					weather["Hour"] = (JsonData)sceneDef.hour;
					weather["Minutes"] = (JsonData)sceneDef.minutes;
					JsonData l;
					if(!weather.TryGetValue("SiteLocation", out l)) {
						l = new JsonData();
						weather["SiteLocation"] = l;
						// Only a newly created SiteLocation object gets the latitude-65 default;
						// an existing one is kept as is when the parameter is null.
						if(SiteLocation == null) {
							Log.Write("SiteLocation is null. use default (Latitude = 65)");
							SiteLocation = new vim.SiteLocation {Latitude = 65};
						}
					}
					if(SiteLocation != null) {
						l["Latitude"] = (JsonData)SiteLocation.Latitude;
						l["Longitude"] = (JsonData)SiteLocation.Longitude;
						l["Elevation"] = (JsonData)SiteLocation.Elevation;
						l["PlaceName"] = (JsonData)SiteLocation.PlaceName;
					}
					data["weather_settings_cad"] = weather;
				}
                JsonData UISettings;
                // UI settings are written only when absent, so existing choices survive;
                // compMethod is 1 for new projects and 0 otherwise.
                if (!data.TryGetValue("settings", out UISettings))
                {
                    UISettings = new JsonData();
                    data["settings"] = UISettings;
                    UISettings["measureUnits"] = (JsonData)MeasureUnitsSettings;
                    UISettings["compMethod"] = (JsonData)(isNew ? 1 : 0);
                }

                if (stream == null) {//new file
					stream = new MemoryStream();
				}
				// Rewinds to overwrite from the start, which needs a seekable stream; the read
				// above left the position past the old content.
				stream.Position = 0;
				var jw = new JsonWriter(new StreamWriter(stream, ralveto.Utils.EncodingUTF8));
				JsonMapper.ToJson(data, jw);
				
				// StreamWriter buffers, so without this flush the JSON may never reach the stream.
				// The writer is not disposed, which leaves the stream open for the caller.
				jw.TextWriter.Flush();
			} catch(Exception ex) {
				// If an exception occurs before a stream was created for a null input, null is
				// returned.
				Trace.TraceError("ERROR at writeSiteLocation : {0}", ex);
			}
			return stream;
		}
    

		public static bool CheckBBox(vim.BoundingBoxXYZ bbox)
		{
			vim.Vector3d center = bbox.GetCenter();
			// Comparing squared lengths against a squared limit avoids square roots. A box fails
			// only if its center is far and its extent is also large, so a far small box or a big
			// box near the origin passes.
			if (center.LenghtSq() > ralveto.Utils.maxFarSceneDistScaledSquared)
			{
				vim.Vector3d extent = bbox.GetExtent();
				if (extent.LenghtSq() > ralveto.Utils.maxFarSceneDistScaledSquared)
				{
                    // The isBig flag, set here as a side effect, makes the warning log only once
                    // per box.
                    if (!bbox.isBig)
                    {
                        bbox.isBig = true;
                        Log.Write("checkBox : size is too large vc={0} vr={1}", Math.Sqrt(center.LenghtSq()), Math.Sqrt(extent.LenghtSq()));
                    }

					return false;
				}
			}	
            return true;
        }
	}
}
