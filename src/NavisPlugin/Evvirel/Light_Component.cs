/*
 * Turns a Navisworks COM light into a light component holding its source property Id, diffuse
 * color, light type and position, plus the cutoff angle for spot lights, then computes its Id.
 * Position stays null for any other kind of light.
 */
using Autodesk.Navisworks.Api.Interop.ComApi;
using vim.Vimexp2;
using vimexp;

namespace Evvirel
{
	
	internal class Light_Component : vLight_Component
	{
		
		public Light_Component(InwOaCommonLight nwLight, vimexp.Guid propId)
		{
			data.prop_id = propId;
			data.color = new vimexp.Vector3
			{
				x = (float)nwLight.DiffuseColor.data1,
				y = (float)nwLight.DiffuseColor.data2,
				z = (float)nwLight.DiffuseColor.data3
			};
			InwOaPointLight inwOaPointLight = nwLight as InwOaPointLight;
			if (inwOaPointLight != null)
			{
				data.light_type = Component.LightType.Interior;
				position = new PosComponent(inwOaPointLight);
			}
			// This check runs after the point-light check, so a light that matches both casts ends
			// up spot-typed.
			InwOaSpotLight inwOaSpotLight = nwLight as InwOaSpotLight;
			if (inwOaSpotLight != null)
			{
				data.light_type = Component.LightType.Directional;
				position = new PosComponent(inwOaSpotLight);
				data.spot_angle = (float)inwOaSpotLight.CutoffAngle;
			}
			CalculateId();
		}

		
		public PosComponent position;

		
		public vimexp.Guid tmpModId = vimexp.Guid.Empty;
	}
}
