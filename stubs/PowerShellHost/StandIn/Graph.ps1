# Stand-in for Graph: filled by its issue.
