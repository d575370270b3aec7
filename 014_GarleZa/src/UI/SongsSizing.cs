/*
 * Remembers the UI scale and stacked state. When RefreshResponsiveLayout finds either has changed,
 * it reruns every registered restyle callback and then raises LayoutChanged. A callback leaves the
 * list when its control exits the tree.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace GarleZa.UI;

/// <summary>Recomputes song controls after a design-size device/orientation switch.</summary>
public partial class SongsSizing : Node
{
	public event Action LayoutChanged;
	private float _scale;
	private bool _stacked;
	private readonly List<Action> _refresh = new();

	public static bool Stacked => UiKit.StackFormFields;

	public override void _Ready()
	{
		_scale = AppTheme.UiScale;
		_stacked = Stacked;
		AddToGroup("responsive_ui");
	}

	public void Watch(Control control, Action refresh)
	{
		_refresh.Add(refresh);
		control.TreeExiting += () => _refresh.Remove(refresh);
	}

	public void RefreshResponsiveLayout()
	{
		if (_scale == AppTheme.UiScale && _stacked == Stacked) return;
		_scale = AppTheme.UiScale;
		_stacked = Stacked;
		// Iterating a copy keeps the loop valid if the list changes during a callback.
		foreach (var refresh in _refresh.ToArray()) refresh();
		LayoutChanged?.Invoke();
	}
}
