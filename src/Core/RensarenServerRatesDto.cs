/*
 * Serializable per-server rate multipliers plus an event banner; every rate defaults to 1 except
 * the gold amount rate at 0.55, and the banner defaults to empty.
 */
using System;

namespace RENSAREN.Core
{
    [Serializable]
    public class RensarenServerRatesDto
    {
        public float expRate = 1f;
        public float spRate = 1f;
        public float goldDropRate = 1f;
        public float goldAmountRate = 0.55f;
        public float equipDropRate = 1f;
        public float sealDropRate = 1f;
        public float potionDropRate = 1f;
        public float alchemyDropRate = 1f;
        public float elixirDropRate = 1f;
        public float stoneDropRate = 1f;
        public string eventBanner = "";
    }
}
