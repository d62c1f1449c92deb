/*
 * Stages a task can be in; InProgress carries a display description.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace cymeRo.Core.Player
{
	enum TaskStatus
	{
		Enqueued,
		[Description("In Progress")]
		InProgress,
		Paused,
		Completed,
		Error
	}
}
