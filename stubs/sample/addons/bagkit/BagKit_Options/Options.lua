-- Stand-in add-on: bag options.
print("BagKit_Options")
