using CharitySync.Services;
using CharitySync.ViewModels;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Views;

public partial class AttendanceView : ContentPage
{
}
