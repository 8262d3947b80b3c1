/*
 * Describes one progress report: activity and parent ids, operation and status text, percent done,
 * seconds remaining, and a processing or completed state.
 */
namespace FenreRix.Interfaces
{
	public interface IProgressRecord
	{
		string Activity { get; }
		int ActivityId { get; }
		string CurrentOperation { get; }
		int ParentActivityId { get; }
		int PercentComplete { get; }
		IProgressRecordType RecordType { get; }
		int SecondsRemaining { get; }
		string StatusDescription { get; }
	}

   
	/// <summary>
	/// Processing is 0, so a default value of this enum reads as Processing.
	/// </summary>
	public enum IProgressRecordType
	{
		Processing = 0,
		Completed = 1
	}
    
   
}
