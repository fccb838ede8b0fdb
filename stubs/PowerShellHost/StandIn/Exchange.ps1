# Stand-in for Exchange: filled by its issue.
