/*
 * Bundles a task comment with its author, splitting attachments into previewed media and all other
 * attachments.
 */
using System.Collections.Generic;
using VelteLin.Core.Models;
using VelteLin.UI.Services;

namespace VelteLin.UI.ViewModels.Pages;

public sealed record TaskCommentRow(
    TaskComment Comment,
    DirectoryUserViewModel Author,
    IReadOnlyList<TaskCommentAttachmentPreview> MediaAttachments,
    IReadOnlyList<TaskCommentAttachment> OtherAttachments);
