using ralveto;

/// <summary>
/// Обключает zenrovex-объект и связанный с ним файл. id - идентификатор файла.
/// </summary>
public struct ZenrovexFileLink
{
	/// <summary>
	/// A struct, so copying a link copies both fields and no shared state.
	/// </summary>
	public NN<IZenrovex> zenrovexObj { get; }
	public string fileId { get; }

	public ZenrovexFileLink(NN<IZenrovex> zenrovexObj, string fileId)
	{
		this.zenrovexObj = zenrovexObj;
		this.fileId = fileId;
	}
}
