public enum ProcoreStatusEnum 
{	
	Open = 0,
	Elevated = 1,
	Released = 2,
	ReadyForReview = 3,
	Closed = 4,
	/// <summary>
	/// 99 stands apart from the issue statuses and marks that no connection is present.
	/// </summary>
	NotConnected = 99
};
