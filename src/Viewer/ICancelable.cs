/// <summary>
/// Lets a caller abandon pending work through a single Cancel call.
/// </summary>
public interface ICancelable
{
	void Cancel();
}
