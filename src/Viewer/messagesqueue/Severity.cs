/*
 * Bit flags: ALL is 15, and Warning|Error is 12 for filtering.
 */
using System;

namespace messagesqueue {
	[Flags]
	public enum Severity {
		NONE = 0,
		Info = 1,
		Success = 2,
		Warning = 4,
		Error = 8,
		ALL = Info | Success | Warning | Error
	}
}
