/*
 * Declares a parameterless factory delegate that returns an IJsonWrapper.
 */
namespace LitJson09
{
    public delegate IJsonWrapper WrapperFactory();
}
