// TEMPORARY: namespace holders until the real pieces land in them. Delete each line once its
// namespace holds a real type.
