/*
 * A dropdown specialization for choosing a Forge hub through HubWrapper items.
 */
namespace integration.forge
{
	public class HubComboBox : ForgeIntegrationComboBox<HubWrapper>
	{
	}
}
