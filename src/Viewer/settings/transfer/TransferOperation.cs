/*
 * Direction of a transfer: Import is 0, Export is 1.
 */
namespace settings.transfer
{
	public enum TransferOperation 
	{
		Import,
		Export
	}
}
