/*
 * One progress report: text, optional percent, and whether cancelling is offered.
 */
namespace ELVALIX.DBS.Setup.Tasks
{
    public class Progress
    {
        public string Info { get; set; }

        public int? Percent { get; set; }

        public bool CanCancel { get; set; }
    }
}
