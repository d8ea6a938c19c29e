namespace App.Awards;

/// <summary>HFバンド状態</summary>
internal sealed record BandStatus(string Band, BandState State, string Tooltip);
