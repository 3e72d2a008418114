/*
 * Holds the persisted application settings: the list of backup tasks, the identifier of the
 * selected task and the interface language code.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace ZenmeMex.Models
{
    [Serializable]
    public class AppConfig
    {
        public List<BackupTask> Tasks { get; set; }
        public string SelectedTaskId { get; set; }
        public string Language { get; set; }

        public AppConfig()
        {
            Tasks = new List<BackupTask>();
            SelectedTaskId = string.Empty;
            Language = "fr";
        }

        /// <summary>
        /// Returns null when there are no tasks. Otherwise it returns the task whose Id matches
        /// SelectedTaskId, falling back to the first task when the Id is empty or matches nothing.
        /// </summary>
        public BackupTask GetSelectedTask()
        {
            if (Tasks == null || Tasks.Count == 0) return null;
            if (!string.IsNullOrEmpty(SelectedTaskId))
            {
                var task = Tasks.Find(t => t.Id == SelectedTaskId);
                if (task != null) return task;
            }
            return Tasks[0];
        }
    }
}
