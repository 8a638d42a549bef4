/*
 * Keeps a poller's scheduled job registered with the job scheduler and keeps poller.JobID in step,
 * where Guid.Empty means no job. CreateJob adds a job when there is no id. Otherwise it updates
 * the job, and if the update fails it removes the job and adds a new one. RemoveJob unregisters
 * the job and clears the id. Failures are logged and never rethrown to the caller.
 */
using System;
using System.Linq;

using ValteMex.JobEngine;
using ValteMex.Logging;

using ValteMex.NPM.Common.Models;

namespace ValteMex.NPM.BusinessLayer
{
	/// <summary>
	/// Implementation of <see cref="INPMPollerHelper"/>.
	/// </summary>
	public class NPMPollerHelper : INPMPollerHelper
	{
		private readonly Log log = new Log();

		public void CreateJob(NPMPoller poller, ScheduledJob job)
		{
			// A null poller or job makes the call do nothing.
			if (poller == null || job == null)
				return;

			using (var jobSchedulerProxy = JobScheduler.GetInstance())
			{
				try
				{
					if (poller.JobID == Guid.Empty) // Add new job.
					{
						log.DebugFormat("{0} - adding new job for node {1}",
							Enum.GetName(typeof (NPMTechnology), poller.Technology), poller.NodeID);
						poller.JobID = jobSchedulerProxy.AddJob(job);
					}
					else
					{
						try // Update existing job.
						{
							log.DebugFormat("{0} - updating existing job for node {1}",
								Enum.GetName(typeof (NPMTechnology), poller.Technology), poller.NodeID);
							jobSchedulerProxy.UpdateJob(poller.JobID, job);
						}
						catch (Exception ex)
						{
							log.DebugFormat("{0} - error when updating job for node {1}. {2}",
								Enum.GetName(typeof (NPMTechnology), poller.Technology), poller.NodeID, ex);
							// Maybe the NodeJobID is invalid. Try to remove the job.
							try
							{
								log.DebugFormat("{0} - removing job from node {1}",
									Enum.GetName(typeof (NPMTechnology), poller.Technology), poller.NodeID);
								jobSchedulerProxy.RemoveJob(poller.JobID);
								// Cleared right after a successful removal, so a later failure
								// does not leave a dead id behind.
								poller.JobID = Guid.Empty;
							}
							catch (Exception ex1)
							{
								// Removal failed, but maybe we don't care!
								log.DebugFormat("{0} - error when removing job from node {1}. {2}",
									Enum.GetName(typeof (NPMTechnology), poller.Technology), poller.NodeID, ex1);
							}
							finally
							{
								// Add new job.
								log.DebugFormat("{0} - adding new job for node {1}",
									Enum.GetName(typeof (NPMTechnology), poller.Technology), poller.NodeID);
								// The finally block adds a new job whether or not the removal
								// succeeded. If AddJob throws here, the outer catch logs the
								// error.
								poller.JobID = jobSchedulerProxy.AddJob(job);
							}
						}
					}
				}
				catch (Exception ex)
				{
					// Any failure of add, update or re-add ends here, and poller.JobID keeps
					// whatever value it last held.
					log.ErrorFormat("{0} - error when adding/updating job for node {1}. {2}",
						Enum.GetName(typeof (NPMTechnology), poller.Technology), poller.NodeID, ex);
				}
			}
		}

		public void RemoveJob(NPMPoller poller)
		{
			if (poller == null)
				return;

			if (poller.JobID != Guid.Empty)
			{
				using (var jobSchedulerProxy = JobScheduler.GetInstance())
				{
					try
					{
						jobSchedulerProxy.RemoveJob(poller.JobID);
					}
					catch (Exception ex)
					{
						// Removal failed, but we don't care!
						log.ErrorFormat("Error when removing job from {0} node (nodeID={1}). {2}", Enum.GetName(typeof (NPMTechnology), poller.Technology), poller.NodeID, ex);
					}
				}

				// Cleared even when the removal threw, because this line sits outside the try.
				poller.JobID = Guid.Empty;
			}
		}
	}
}
