namespace ZaldaDex.Cookbook.Data;

/// An amount with the unit it is shown in.
public readonly record struct Shown(double Qty, string Unit);
