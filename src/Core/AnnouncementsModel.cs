/*
 * Plain data shapes for an announcements feed: the latest version and its download link, plus a
 * list of notification records, each with title, message, type, link, read flag and creation time.
 */
using System;
using System.Collections.Generic;

namespace Captain_EPM_Addin.Core
{
    public class NotificationDto
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public string Type { get; set; }
        public string Link { get; set; }
        public bool IsRead { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    public class AnnouncementsModel
    {
        public string LatestVersion { get; set; }
        public string DownloadUrl { get; set; }
        public List<NotificationDto> Announcements { get; set; }
    }
}
