/*
 * Maps the tables behind conversations: a conversation header, its messages, its participants and
 * per-user read records, each linked to a MOL row by MOL_ID. The header stores LAST_HIST_ID, so
 * the latest message can be loaded as LAST_HIST. The NotMapped properties derive from LAST_HIST
 * the last date, its display text through Utility.SmartDate and a sender:body preview. Attachment
 * paths are built from the row's own key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvarel.Context
{
    [Table("TALKS")]
    public class TALK
    {

        public TALK()
        {
            // Starts with an empty participant list, so code can add to MOLs on a new entity
            // without a null check.
            MOLs = new List<TALKS_MOL>();
        }

        [System.ComponentModel.DataAnnotations.Key]
        public int TALK_ID { get; set; }
        public string KEY { get; set; }
        public string SUBJECT { get; set; }
        public string BODY { get; set; }
        public int STATUS_ID { get; set; }
        public int? ACCOUNT_LEVEL_ID { get; set; }
        public int MOL_ID { get; set; }
        public DateTime D_ADD { get; set; }
        public DateTime? D_UPDATE { get; set; }
        public int? LAST_HIST_ID { get; set; }
        /* calc */
        [NotMapped]
        public string ATTACHMENTS { get { return "/Files/Talks/" + TALK_ID; } }
        [NotMapped]
        public DateTime? D_LAST { get { return LAST_HIST?.D_ADD; } }
        /// <summary>
        /// Returns an empty string rather than null when no last message is loaded.
        /// </summary>
        [NotMapped]
        public string D_LAST_NAME { get { return LAST_HIST?.D_ADD != null ? Common.Utility.SmartDate(LAST_HIST.D_ADD) : ""; } }
        /// <summary>
        /// Each part falls back to empty when LAST_HIST or its MOL is not loaded, so a conversation
        /// with no last message gives ":".
        /// </summary>
        [NotMapped]
        public string D_LAST_MESSAGE { get { return $"{LAST_HIST?.MOL?.NAME}:{LAST_HIST?.BODY}"; } }
        /* ref */
        [ForeignKey("MOL_ID")]
        public MOL MOL { get; set; }
        [ForeignKey("LAST_HIST_ID")]
        public TALKS_HIST LAST_HIST { get; set; }
        public ICollection<TALKS_MOL> MOLs { get; set; }
    }

    [Table("TALKS_HISTS")]
    public class TALKS_HIST
    {
        public TALKS_HIST()
        {
            STATUS_ID = 0;
            // Both dates start at local now; D_UPDATE_NAME and ALLOW_EDIT also compare against
            // local time.
            D_ADD = DateTime.Now;
            D_UPDATE = DateTime.Now;
        }
        public int PARENT_ID { get; set; }
        [System.ComponentModel.DataAnnotations.Key]
        public int HIST_ID { get; set; }
        public string BODY { get; set; }
        public bool IS_PRIVATE { get; set; }
        public int STATUS_ID { get; set; }
        public int MOL_ID { get; set; }
        public bool? HAS_FILES { get; set; }
        public DateTime D_ADD { get; set; }
        public DateTime D_UPDATE { get; set; }
        /* calc */
        [NotMapped]
        public int COUNT_READS { get; set; }
        /// <summary>
        /// These computed properties have no NotMapped attribute; they are getter-only with no
        /// backing field, so Entity Framework conventions do not map them as columns.
        /// </summary>
        public string ATTACHMENTS { get { return "/Files/Talks/" + HIST_ID; } }
        public string D_UPDATE_NAME { get { return Common.Utility.SmartDate(D_UPDATE); } }
        /// <summary>
        /// True for two minutes after D_ADD: a message added 90 seconds ago gives true, and one
        /// added 150 seconds ago gives false.
        /// </summary>
        public bool? ALLOW_EDIT { get {  return (DateTime.Now - D_ADD).TotalSeconds <= 2 * 60; } }
        [ForeignKey("MOL_ID")]
        public MOL MOL { get; set; }
    }

    [Table("TALKS_MOLS")]
    public class TALKS_MOL
    {
        [System.ComponentModel.DataAnnotations.Key]
        public int ID { get; set; }
        public int TALK_ID { get; set; }
        public int MOL_ID { get; set; }
        public bool IS_DELETED { get; set; }
        public int COUNT_UNREADS { get; set; }
        /* calc */
        [NotMapped]
        public int? USER_STATUS_ID { get; set; }
        public bool IS_ONLINE { get; set; }
        /* ref */
        [ForeignKey("MOL_ID")]
        public MOL MOL { get; set; }
        [ForeignKey("TALK_ID")]
        public TALK TALK { get; set; }
    }

    /// <summary>
    /// Records that a MOL read the message named by HIST_ID, at READ_DATE.
    /// </summary>
    [Table("TALKS_READS")]
    public class TALKS_READ
    {
        [System.ComponentModel.DataAnnotations.Key]
        public int ID { get; set; }
        public int HIST_ID { get; set; }
        public int MOL_ID { get; set; }
        public DateTime READ_DATE { get; set; }
        /* ref */
        [ForeignKey("MOL_ID")]
        public MOL MOL { get; set; }
        [ForeignKey("HIST_ID")]
        public TALKS_HIST HIST { get; set; }
    }
}
