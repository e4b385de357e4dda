/// <summary>
/// RSA public key in XML form, which Trust imports to verify an online descriptor envelope's
/// signature before its payload is parsed and checked against the pointer.
/// </summary>
internal static class UpdateTrust {
    internal const string PublicKey = "<RSAKeyValue><Modulus>jZeRixYvN8QcfWTY1onosmSkI1S0tQGWGnn4dLfao9xyiXynxLFHhH7xouFGlk9fq99Zm2MjW3X9CWiwWWVmzJ+tA0Nq896Kfm9NHeL1szqaYW6A4UfDPZ72kYDx2KBvHKrqtR3v9BzmYD64t8wic1MlRDaHtXysP/1bF8d7XqelGyOXhjTKq8+vt384ag7shD9ch5R2U+Oe1GA6/C06GUNsWsXN81N7DtBI5W4kF3049mHtdGDJD557LnC3qKPMc/plx1NWa9SXvPrRQW/VQ8O+r50cOz1l0h+RGUi2YptCa3XcK8dV1HhT67D6SkCx3ykjq1GQkBA/LHv5hZ89dEFCSvUSTIx9CIYdGgMREfnxEajEb6G8QWjsXOg0NOY3i7DqKORMqNAG0ecb9snMe8N4OT4dfn5rsmhAa6FHnNLMVo3lkKU2vhIxFeR759fHMJAMvp883vOBrgPnulSuAheEFUZ63hPxp1hAnjYlj90I0JuncSXrPLTF0Zk9IUYR</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
}
