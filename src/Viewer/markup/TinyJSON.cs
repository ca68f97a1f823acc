// markup/Markup.cs names the TinyJSON library's namespace in an alias (MyJson) that no code of the
// repo uses; declared empty so the directive resolves.
namespace TinyJSON { }
