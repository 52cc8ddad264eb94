/*
 * Declares two enums: icon size choices and icon sort keys.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace MelmeNo {
    enum IconSize { Small, Medium, Large }

    enum IconSort { Name, Type, Size, Modified }
}
