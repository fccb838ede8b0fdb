# Stand-in for SharePoint: filled by its issue.
