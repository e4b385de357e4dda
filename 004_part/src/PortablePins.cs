/*
 * Pinned hashes: Index for the built-in release's package.json, Config for public-config.json.
 */
using System;

internal class PortablePins {
    public const string Index = "ee85b0079618dcbba5d8db9879b7689403073cb70b64848084e83f26f6d666db";
    public const string Config = "55a2d1565c0a20583ba61feb59f3209eaeaff76b85196355171145e868dc5b49";
}
