/*
 * Builds one exported light from a Revit light node. The constructor sets position and rotation,
 * then looks up the light element and its type and fills intensity, colour, range and spot
 * settings, with each later step overwriting earlier ones. Photometric text goes through
 * ParseLightInfo, which reduces its angle and candela tables to a spot angle and an average
 * intensity. Coordinates map (X, Y, Z) to (X, Z, -Y).
 */
using amazon.lib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using vimexp;

namespace Evvirel
{
    public class Light_Component : vim.Vimexp2.vLight_Component
    {
		/// <summary>
		/// Reads the prop id and the current element id from DocStack.CurrentScene, so it must be
		/// built while the scene points at the element that owns this node.
		/// </summary>
		public Light_Component(Autodesk.Revit.DB.LightNode node)
		{
			float intensityFactor = 0.007f; // Multiplier for specification mode = 176 lm/W. (http://en.wikipedia.org/wiki/Luminous_efficacy)
											// Used this coefficient to match revit visualization
											// Evvirel multiplies intennsity value by BSDFRGB component which equals Pi now. It's added for surfaces but no-one knows why. 
											// May be it could be better to remove it entirely.
											// Probably our intensity multiplier factor should be lower than 0.007.

			data.prop_id = Evvirel.DocStack.CurrentScene.m_prop_element.Id;
			FillTransform(node.GetTransform()); // compose data.light_source_pos and data.rotation

			// A missing element or type ends the constructor here, leaving only the prop id,
			// position and rotation set and skipping CalculateId.
			Autodesk.Revit.DB.Element element = Evvirel.DocStack.GetCurrent().GetElement( Evvirel.DocStack.CurrentScene.m_current_elementId );
			if (element == null)
				return;
			Autodesk.Revit.DB.Element typeElement = Evvirel.DocStack.GetCurrent().GetElement(element.GetTypeId());
			if (typeElement == null)
				return;

			// If the light-type lookup throws, the type's raw initial-intensity parameter is used
			// instead, without intensityFactor.
			try
			{
				Autodesk.Revit.DB.Lighting.InitialIntensity initialIntensity = Autodesk.Revit.DB.Lighting.LightType.GetLightTypeFromInstance(Evvirel.DocStack.GetCurrent(), Evvirel.DocStack.CurrentScene.m_current_elementId).GetInitialIntensity();

				if(initialIntensity is Autodesk.Revit.DB.Lighting.InitialWattageIntensity)
				{
					Autodesk.Revit.DB.Lighting.InitialWattageIntensity intensity = initialIntensity as Autodesk.Revit.DB.Lighting.InitialWattageIntensity;
					if(intensity != null)
					{
						// Example: an efficacy of 15 and a wattage of 60 give 15 * 60 * 0.007 =
						// 6.3.
						data.intensity = (float)(intensity.Efficacy * intensity.Wattage * intensityFactor);
					}
				}
				else
				{
					// An intensity kind that is neither wattage nor flux leaves data.intensity
					// unset.
					Autodesk.Revit.DB.Lighting.InitialFluxIntensity intensity = initialIntensity as Autodesk.Revit.DB.Lighting.InitialFluxIntensity;
					if(intensity != null)
					{
						data.intensity = (float)intensity.Flux * intensityFactor;
					}
				}
			}
			catch (Exception )
			{
				Autodesk.Revit.DB.Parameter param = typeElement.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.LIGHTING_FIXTURE_INITIAL_INTENSITY);
				if (param != null)
				{
					data.intensity = (float)param.AsDouble();					
				}
			}

			// The temperature is stored truncated to an int while getColor receives the full
			// double; without the parameter the colour is plain white.
			Autodesk.Revit.DB.Parameter colourTemperatureParameter = typeElement.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.LIGHTING_FIXTURE_COLOR_TEMPERATURE);
			if (colourTemperatureParameter != null)
			{
				double temperature = colourTemperatureParameter.AsDouble();
                data.color_temperature = (int)temperature;
				float[] color = ColorTemperature.getColor(temperature);
                data.color = new vimexp.Vector3 { x = color[0], y = color[1], z = color[2] };
            }
            else
            {
                data.color = new vimexp.Vector3 { x = 1, y = 1, z = 1 };
            }

			Autodesk.Revit.DB.Parameter radiusParameter = typeElement.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.LIGHTING_FIXTURE_RADIUS);
			if (radiusParameter != null)
			{
				double radius = radiusParameter.AsDouble();
                data.range = (float)radius;
			}

			Autodesk.Revit.DB.Parameter lightWebParameter = typeElement.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.LIGHTING_PHOTOMETRIC_WEB_FILE);
			if (lightWebParameter != null)
			{
				string photometricInfo = System.Text.Encoding.ASCII.GetString(System.Text.Encoding.Unicode.GetBytes(lightWebParameter.AsString() ?? string.Empty));
				if (photometricInfo.Length > 20)
				{
					try
					{
						double domain_tilt_N = 0;
						double theta = 0;
						double phi_N = 0, intensity = 0;
						// Arguments bind by position, so phi_N here receives the parser's third
						// output, the width of the theta range above the threshold, and theta
						// receives the fixed 90. Only a true result forces Spot and replaces the
						// intensity.
						if (ParseLightInfo(photometricInfo, ref domain_tilt_N, ref phi_N, ref theta, ref intensity))
						{
							data.light_type = vimexp.Component.LightType.Spot;
							double DEG_TO_RAD = Math.PI / 180;
							data.spot_angle = (float)(phi_N * DEG_TO_RAD);	// half-with angle in radiant.
							data.intensity = (float)intensity * intensityFactor;
						}
					}
					catch (Exception ex)
					{
						// Parse errors stay inside the constructor; the error is written only when
						// WriteOnce returns true.
						if (Log.WriteOnce("FBX_LIGHT_PHOTOMETRIC_FILE_CACHE:\n{0}", photometricInfo))
							Log.WriteError("ParseLightInfo", ex);
					}
				}
			}


			// Runs after the photometric step, so a cone angle decides spot_angle and forces Spot,
			// while the photometric intensity is kept.
			Autodesk.Revit.DB.Parameter coneParameter = typeElement.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.LIGHTING_FIXTURE_CONE_FULL_ANGLE);
			if (coneParameter != null)
			{
				data.light_type = vimexp.Component.LightType.Spot;
				double value = coneParameter.AsDouble();

				// Only half of the angle is important for our god.
				data.spot_angle = 0.5f * (float)value;
			}

			CalculateId();
		}

		/** photometric file parser functions **/

		private double GetDouble(string value)
		{
			// Commas become dots before parsing; a token that still fails to parse counts as 0.
			double retVal = 0.0;
			double.TryParse(value.Replace(',', '.'), out retVal);
			return retVal;
		}
		/// <summary>
		/// Returns false only when the line after TILT has fewer than 10 tokens. Outputs: tilt_N is
		/// 180 minus the theta angle of the peak candela; theta is the width of the theta range
		/// above 10% of the peak; phi_N is always 90; intensity is the mean candela above that
		/// threshold. Example: theta angles 0 45 90, phi angles 0 180 and rows 100 80 10 and 90 70
		/// 5 give tilt_N 180. The threshold of 10 keeps 100, 80, 90 and 70, so theta is 45 and
		/// intensity is 85.
		/// </summary>
		private bool ParseLightInfo(string info, ref double tilt_N, ref double theta, ref double phi_N, ref double intensity)
		{
			using (StringReader rdr = new StringReader(info))
			{
				string readLine;
				// skip custom info
				do
				{
					readLine = rdr.ReadLine();
				} while (readLine != null && (readLine.Length <= 4 || readLine.Substring(0, 4) != "TILT"));
				List<string> split = new List<string>();
				// read photometric parameters and save to local vars
				readLine = rdr.ReadLine();
				if (readLine != null && readLine.Length > 0)
				{
					split = new List<string>(readLine.Split(" ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries));
				}
				// Tokens 3 and 4 of this line are the theta and phi angle counts, and
				// Convert.ToInt32 throws if either is not an integer.
				if (split.Count < 10)
				{
					return false;
				}

				int Angles_Theta_Number = Convert.ToInt32(split[3]), Angles_Phi_Number = Convert.ToInt32(split[4]);

				// read angles
				readLine = rdr.ReadLine();
				if (split.Count < 3)
				{
					return false;
				}
				List<double> Angles_Theta_Deg = new List<double>(), Angles_Phi_Deg = new List<double>();
				List<List<double>> Candela_Angles_Theta_Phi = new List<List<double>>();
				// A tp_index of -2 collects theta angles, -1 collects phi angles, and 0 or more is
				// the phi row gathering candela values. Each list accumulates across lines until
				// it reaches its expected count.
				int tp_index = -2;
				while (true)
				{
					readLine = rdr.ReadLine();
					if (readLine == null || readLine.Length == 0 || readLine == "\0")
						break;
					char[] spl = { ' ', (char)0x1a };
					split = new List<string>(readLine.Split(spl, StringSplitOptions.RemoveEmptyEntries));
					if (tp_index == -2 && Angles_Theta_Deg.Count != Angles_Theta_Number)
					{
						Angles_Theta_Deg.AddRange(Array.ConvertAll(split.ToArray(), GetDouble));
						if (Angles_Theta_Deg.Count == Angles_Theta_Number)
							tp_index = -1;
					}
					else if (tp_index == -1 && Angles_Phi_Deg.Count != Angles_Phi_Number)
					{
						Angles_Phi_Deg.AddRange(Array.ConvertAll(split.ToArray(), GetDouble));
						if (Angles_Phi_Deg.Count == Angles_Phi_Number)
						{
							tp_index = 0;
							Candela_Angles_Theta_Phi.Add(new List<double>());
						}
					}
					else if (tp_index >= 0)
					{
						if (Candela_Angles_Theta_Phi[tp_index].Count != Angles_Theta_Number)
						{
							Candela_Angles_Theta_Phi[tp_index].AddRange(Array.ConvertAll(split.ToArray(), GetDouble));
							if (Candela_Angles_Theta_Phi[tp_index].Count == Angles_Theta_Number)
							{
								// have end of this line
								if (Candela_Angles_Theta_Phi.Count != Angles_Phi_Number)
								{
									// A full row opens the next one until there is one row per phi
									// angle; lines after the last row fills are ignored.
									tp_index++;
									Candela_Angles_Theta_Phi.Add(new List<double>());
								}
							}
						}
					}
				}
				// all needed values are read


				double max_candela = 0, domain_tilt = 0;
				for (int ph = 0; ph < Angles_Phi_Number; ++ph)
				{
					for (int th = 0; th < Angles_Theta_Number; ++th)
					{
						if (ph < Candela_Angles_Theta_Phi.Count && th < Candela_Angles_Theta_Phi[ph].Count && Candela_Angles_Theta_Phi[ph][th] > max_candela)
						{
							domain_tilt = Angles_Theta_Deg[th];
							max_candela = Candela_Angles_Theta_Phi[ph][th] > max_candela ? Candela_Angles_Theta_Phi[ph][th] : max_candela;
						}
					}
				}
				double phi_min = 360, phi_max = 0, theta_min = 360, theta_max = 0, pint = max_candela * 0.1, intens = 0;
				int iints = 0;
				for (int ph = 0; ph < Angles_Phi_Number; ++ph)
				{
					for (int th = 0; th < Angles_Theta_Number; ++th)
					{
						if (ph < Candela_Angles_Theta_Phi.Count && th < Candela_Angles_Theta_Phi[ph].Count && Candela_Angles_Theta_Phi[ph][th] > pint)
						{
							intens += Candela_Angles_Theta_Phi[ph][th];
							iints++;
							phi_max = Angles_Theta_Deg[th] > phi_max ? Angles_Theta_Deg[th] : phi_max;
							phi_min = Angles_Theta_Deg[th] < phi_min ? Angles_Theta_Deg[th] : phi_min;
							theta_max = Angles_Phi_Deg[ph] > theta_max ? Angles_Phi_Deg[ph] : theta_max;
							theta_min = Angles_Phi_Deg[ph] < theta_min ? Angles_Phi_Deg[ph] : theta_min;
						}
					}
				}
				tilt_N = 180.0 - domain_tilt;
				theta = phi_max - phi_min;
				phi_N = 90.0;
				// If no candela value exceeds the threshold, iints is 0 and intensity becomes NaN.
				intensity = intens / iints;
			}
			return true;
		}

		private void FillTransform(Autodesk.Revit.DB.Transform light_transform)
		{
            // Example: an origin of (1, 2, 3) becomes the position (1, 3, -2).
            data.light_source_pos.x = (float)light_transform.Origin.X;
            data.light_source_pos.y = (float)light_transform.Origin.Z;
            data.light_source_pos.z = -(float)light_transform.Origin.Y;

			Autodesk.Revit.DB.Transform rotationTransform = Autodesk.Revit.DB.Transform.CreateRotation(new Autodesk.Revit.DB.XYZ(0, 1, 0), Math.PI / 2);
			// Right-multiplying turns the node's own axes a quarter turn about its local Y before
			// they are read.
			light_transform = light_transform * rotationTransform;
			Autodesk.Revit.DB.XYZ x = light_transform.BasisX.Normalize(), y = light_transform.BasisY.Normalize(), z = light_transform.BasisZ.Normalize();

			// The matrix columns are the local x, z and -y axes, each mapped to (X, Z, -Y).
			data.rotation.m00 = (float)x.X; data.rotation.m01 = (float)z.X; data.rotation.m02 = -(float)y.X;
			data.rotation.m10 = (float)x.Z; data.rotation.m11 = (float)z.Z; data.rotation.m12 = -(float)y.Z;
			data.rotation.m20 = -(float)x.Y; data.rotation.m21 = -(float)z.Y; data.rotation.m22 = (float)y.Y;
		}
    }
}
