namespace GarleZa.UI;
