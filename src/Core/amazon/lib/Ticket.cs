namespace amazon.lib
{
	/// <summary>
	/// Sign-in ticket. Its value is '&amp;'-separated: user name, token, avatar, user id, expires,
	/// expiration (DateTime ticks, UTC); the web API knows the user by the token.
	/// </summary>
	public interface ITicket
	{
		string Value { get; }
	}

	public class Ticket : ITicket
	{
		public string Value { get; private set; }

		public Ticket(string value)
		{
			Value = value;
		}

		public override string ToString()
		{
			return Value;
		}
	}
}
