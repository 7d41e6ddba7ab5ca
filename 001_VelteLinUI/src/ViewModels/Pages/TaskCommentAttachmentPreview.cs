/*
 * Pairs a task comment attachment with the explorer item used to preview it.
 */
using VelteLin.Core.Models;

namespace VelteLin.UI.ViewModels.Pages;

public sealed record TaskCommentAttachmentPreview(
    TaskCommentAttachment Attachment,
    ExplorerItemViewModel Preview);
