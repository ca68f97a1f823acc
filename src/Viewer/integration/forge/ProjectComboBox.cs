/*
 * A dropdown specialization for choosing a Forge project through ProjectWrapper items.
 */
namespace integration.forge
{
	public class ProjectComboBox : ForgeIntegrationComboBox<ProjectWrapper>
	{
	}
}
