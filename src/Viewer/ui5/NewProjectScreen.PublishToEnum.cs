/*
 * Declares the publish destinations the new-project screen offers, including a None sentinel.
 */
namespace ui5 {
	public partial class NewProjectScreen {
        enum PublishToEnum {
            None = -1,
            Cloud = 0,
            SharedLocation = 1,
            Local = 2,
        }
    }
}
